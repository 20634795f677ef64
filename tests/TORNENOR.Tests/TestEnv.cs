using System.Runtime.CompilerServices;
using TORNENOR.Shared.Native;

// Os testes dividem a pasta de dados e o cache de chave do TornenorCrypto: rodam em série.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TORNENOR.Tests;

/// <summary>Pasta de dados temporária para toda a execução, nunca a home real.</summary>
internal static class TestEnv
{
    public static readonly string Raiz = Directory.CreateTempSubdirectory("tornenor_tests_").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Raiz, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Raiz, "config"));
        Environment.SetEnvironmentVariable("TORNENOR_API_URL", null);
    }

    public static string NovaPasta() => Directory.CreateDirectory(Path.Combine(Raiz, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Apaga o que os testes gravam na pasta de dados, menos o machine guid.</summary>
    public static void LimparDados()
    {
        var dados = AppPaths.GetDataDir();
        foreach (var f in new[] { "user_cache.json", "credentials.dat" }) File.Delete(Path.Combine(dados, f));
        foreach (var d in new[] { "cofres", "xor_backups" })
            if (Directory.Exists(Path.Combine(dados, d))) Directory.Delete(Path.Combine(dados, d), true);
    }
}

using System.Text;
using System.Text.Json;
using TORNENOR.Shared.Native;
using TORNENOR.Shared.Security;
using TORNENOR.Shared.Storage;
using TORNENOR.Uninstaller.Services;
using Xunit;

namespace TORNENOR.Tests;

public class UninstallTests
{
    private readonly string _raiz, _c20, _c24;
    private readonly UninstallLogic _logic = new();
    private readonly List<string> _log = new();

    // Communities 2020 e 2024 temporários, escolhidos pelo user_cache como o usuário faria.
    public UninstallTests()
    {
        // xUnit builds a new instance for every test, so each test starts from empty data and
        // fresh Community folders.
        TestEnv.LimparDados();
        _raiz = TestEnv.NovaPasta();
        _c20 = Directory.CreateDirectory(Path.Combine(_raiz, "MSFS2020", "Community")).FullName;
        _c24 = Directory.CreateDirectory(Path.Combine(_raiz, "MSFS2024", "Community")).FullName;
        var d = UserCache.LoadAll();
        // Overrides in user_cache replace discovery, which keeps the logic inside the temporary
        // folders.
        d["override_path_2020"] = JsonSerializer.SerializeToElement(_c20);
        d["override_path_2024"] = JsonSerializer.SerializeToElement(_c24);
        UserCache.SaveAll(d);
        _logic.Log += (_, msg) => _log.Add(msg);
    }

    private static void GravarCofre(string pid, string icao, string email)
    {
        Directory.CreateDirectory(SecureStorage.VaultsDir);
        // The owner is stored as base64 of the email, inside the encrypted vault envelope.
        var owner = Convert.ToBase64String(Encoding.UTF8.GetBytes(email));
        File.WriteAllBytes(Path.Combine(SecureStorage.VaultsDir, pid + ".dat"), TornenorCrypto.EncryptString(JsonSerializer.Serialize(
            new { owned_items = new Dictionary<string, object> { [pid] = new { ref_icao = icao, owner_b64 = owner } } })));
    }

    private string Pasta(string pai, string nome) => Directory.CreateDirectory(Path.Combine(pai, nome)).FullName;

    [Fact]
    public void Varredura_ListaOsCenariosTornenor()
    {
        Pasta(_c20, "TORNENOR_Airport_SBFZ_Fortaleza");
        Pasta(_c24, "TORNENOR_Airport_SBFZ_Fortaleza");
        DnaFile.GravarDnaV3(Pasta(_c20, "MeuCenario"), "SBPA", _logic.MachineGuid, "");
        DnaFile.GravarDnaV3(Pasta(_c20, "TORNENOR_Airport_SBRJ"), "SBRJ", _logic.MachineGuid, "", blacklist: true);
        Pasta(_c20, "outro-pacote");
        var ext = Pasta(_raiz, "Externa");
        Directory.CreateSymbolicLink(Path.Combine(_c20, "TORNENOR_Airport_SBSP"), Pasta(ext, "TORNENOR_Airport_SBSP"));
        GravarCofre("pid-1", "sbfz", "a@x.com");
        GravarCofre("pid-2", "SBRJ", "b@x.com");
        // A vault that cannot be decrypted must not abort the scan.
        File.WriteAllBytes(Path.Combine(SecureStorage.VaultsDir, "ruim.dat"), [1, 2, 3]);

        Assert.True(_logic.LocalizouHwid());
        // Expected results: a DNA folder without the prefix is listed; a folder present in both
        // simulators appears once; vault ICAO "sbfz" still matches SBFZ; a symlink reports its
        // external parent folder; a blacklisted folder and an unrelated package are left out.
        Assert.Equal(new UninstallLogic.Cenario[]
        {
            new("MeuCenario", "SBPA", null, "", ""),
            new("TORNENOR_Airport_SBFZ_Fortaleza", "SBFZ", null, "pid-1", "a@x.com"),
            new("TORNENOR_Airport_SBSP", "SBSP", ext, "", ""),
        }, _logic.DetectarCenarios().OrderBy(c => c.IdPasta, StringComparer.Ordinal));
        Assert.Contains("Preservado (blacklist): TORNENOR_Airport_SBRJ", _log);
    }

    [Fact]
    public async Task RemoverCenarios_LimpaCommunityExternaCofresEBackups()
    {
        var real = Pasta(_c20, "TORNENOR_Airport_SBFZ");
        File.WriteAllText(Path.Combine(real, "a.bgl"), "x");
        // The read-only attribute must not stop the folder from being removed.
        File.SetAttributes(Path.Combine(real, "a.bgl"), FileAttributes.ReadOnly);
        Pasta(_c24, "TORNENOR_Airport_SBFZ");
        var ext = Pasta(_raiz, "Externa");
        var alvo = Pasta(ext, "TORNENOR_Airport_SBSP");
        var link = Path.Combine(_c20, "TORNENOR_Airport_SBSP");
        Directory.CreateSymbolicLink(link, alvo);
        GravarCofre("pid-1", "SBFZ", "a@x.com");
        var xor = Pasta(AppPaths.GetDataDir(), "xor_backups");
        File.WriteAllText(Path.Combine(xor, "a.bak"), "x");
        var temas = Pasta(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft/Windows/Themes/CacheFiles");
        File.WriteAllText(Path.Combine(temas, "cache_theme_win_1"), "x");
        File.WriteAllText(Path.Combine(temas, "outro.dat"), "x");

        await _logic.RemoverCenariosAsync(_logic.DetectarCenarios());

        Assert.False(Directory.Exists(real));
        Assert.False(Directory.Exists(Path.Combine(_c24, "TORNENOR_Airport_SBFZ")));
        // Both the link and its target are deleted, but the external parent folder stays.
        Assert.False(Path.Exists(link));
        Assert.False(Directory.Exists(alvo));
        Assert.True(Directory.Exists(ext));
        Assert.Empty(Directory.GetFiles(SecureStorage.VaultsDir));
        Assert.False(Directory.Exists(xor));
        // Only the cache_theme_win_ file is removed, and the unrelated file in the same folder
        // stays.
        Assert.Equal([Path.Combine(temas, "outro.dat")], Directory.GetFiles(temas));
        // The reset refused by the server is only logged, and the removal still completes.
        Assert.Contains("servidor recusou o reset", File.ReadAllText(Path.Combine(AppPaths.GetDataDir(), "system_log.txt")));
    }

    [Fact]
    public async Task RemoverApp_ResetPorEmailAsoboEPastasRegistradas()
    {
        File.WriteAllBytes(Path.Combine(AppPaths.GetDataDir(), "credentials.dat"), TornenorCrypto.EncryptString("""{"email": "a@x.com"}"""));
        var loja = Pasta(_raiz, "MSFS2020/Official/OneStore");
        Pasta(loja, "asobo-airport-sbrj-santos-dumont_OFF");
        Pasta(loja, "asobo-airport-sbgr-guarulhos_OFF");
        var ext = Pasta(_raiz, "Externa");
        var apagar = Pasta(ext, "TORNENOR_C");
        var manter = Pasta(ext, "TORNENOR_D");
        DnaFile.GravarDnaV3(manter, "TORNENOR_D", _logic.MachineGuid, "", blacklist: true);
        UserCache.RegistrarLinkExterno("TORNENOR_C", apagar, Path.Combine(_c20, "TORNENOR_C"), "2020");
        UserCache.RegistrarLinkExterno("TORNENOR_D", manter, Path.Combine(_c20, "TORNENOR_D"), "2020");
        var cacheAntes = File.ReadAllText(AppPaths.GetCachePath());

        await _logic.RemoverApp();

        Assert.Contains("Servidor: reset geral por email falhou (best-effort) — a@x.com", _log);
        // The sbrj folder loses its _OFF suffix, while sbgr keeps it.
        Assert.True(Directory.Exists(Path.Combine(loja, "asobo-airport-sbrj-santos-dumont")));
        Assert.True(Directory.Exists(Path.Combine(loja, "asobo-airport-sbgr-guarulhos_OFF")));
        // A registered external folder is deleted unless its DNA is blacklisted. The cache file
        // itself stays byte-for-byte unchanged.
        Assert.False(Directory.Exists(apagar));
        Assert.True(Directory.Exists(manter));
        Assert.Equal(cacheAntes, File.ReadAllText(AppPaths.GetCachePath()));
    }

    [Fact]
    public void SemPastaDeDadosUtilizavel_NenhumaInstalacao()
    {
        var arquivo = Path.Combine(_raiz, "arquivo");
        File.WriteAllText(arquivo, "x");
        // A data home below a regular file cannot be created. TestEnv.Init restores the
        // environment for the remaining tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(arquivo, "data"));
        try { Assert.False(new UninstallLogic().LocalizouHwid()); }
        finally { TestEnv.Init(); }
    }

    [Fact]
    public void EncerrarGerenciador_SemProcessoEmExecucao()
    {
        _logic.EncerrarGerenciador();
        // With no manager process running, exactly one informational line is logged.
        Assert.Equal(["Gerenciador nao estava em execucao."], _log);
    }

    [Fact]
    public void AutoExclusao_ForaDeSelbeRelSystemEPulada()
    {
        _logic.AgendarAutoExclusao();
        // The skip is expected in this environment, and it logs a single line.
        Assert.StartsWith("Auto-exclusao pulada", Assert.Single(_log));
    }
}

using System.IO;
using TORNENOR.Shared.Logging;
using TORNENOR.Shared.Native;

namespace TORNENOR.Shared.Security;

/// <summary>
/// Limpeza local do DRM: tokens HWID+ICAO (os cofres) e backups XOR dos BGL.
/// </summary>
public static class StealthDrm
{
    /// <summary>Apaga todos os cofres (*.dat de "cofres").</summary>
    public static void LimparTodosTokens()
    {
        var dir = SecureStorage.VaultsDir;
        if (!Directory.Exists(dir)) return;
        foreach (var arq in Directory.EnumerateFiles(dir, "*.dat"))
        {
            WindowsApi.SetNormal(arq);
            File.Delete(arq);
        }
        SystemLog.Log("[DRM] Cofres apagados.");
    }

    /// <summary>Apaga a pasta xor_backups da pasta de dados e o que ela guarda.</summary>
    public static void LimparBackupsBglXor()
    {
        var dir = Path.Combine(AppPaths.GetDataDir(), "xor_backups");
        if (!Directory.Exists(dir)) return;
        Directory.Delete(dir, true);
        SystemLog.Log("[DRM] Backups XOR apagados.");
    }
}

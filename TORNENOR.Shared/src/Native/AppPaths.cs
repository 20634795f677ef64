using System;
using System.IO;

namespace TORNENOR.Shared.Native;

/// <summary>
/// Pasta de dados do app: %LOCALAPPDATA%\TORNENOR (no Linux, $XDG_DATA_HOME/TORNENOR).
/// Todos os arquivos do app (cache, log, guid, cofres) ficam nela.
/// </summary>
public static class AppPaths
{
    /// <summary>Caminho da pasta de dados, criada se ainda não existir.</summary>
    public static string GetDataDir()
    {
        // Create: no Linux a API devolve "" para uma pasta que ainda não existe.
        var dir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TORNENOR");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string GetCachePath() => Path.Combine(GetDataDir(), "user_cache.json");
}

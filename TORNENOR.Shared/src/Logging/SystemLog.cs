using System;
using System.IO;
using TORNENOR.Shared.Native;

namespace TORNENOR.Shared.Logging;

/// <summary>
/// Log técnico do app: uma linha com data e hora por mensagem em system_log.txt na pasta de dados.
/// </summary>
public static class SystemLog
{
    private static readonly object _logLock = new();

    /// <summary>Nunca lança: falha de gravação é engolida. Chamadas concorrentes são serializadas.</summary>
    public static void Log(string msg)
    {
        try
        {
            lock (_logLock)
                File.AppendAllText(Path.Combine(AppPaths.GetDataDir(), "system_log.txt"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
        }
        catch { }
    }
}

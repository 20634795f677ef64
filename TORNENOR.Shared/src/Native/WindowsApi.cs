using System.IO;

namespace TORNENOR.Shared.Native;

/// <summary>
/// Atributos de arquivo (best-effort: nunca lança).
/// </summary>
public static class WindowsApi
{
    /// <summary>Remove ReadOnly|Hidden|System: atributos = Normal.</summary>
    public static void SetNormal(string path)
    {
        try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
    }

    /// <summary>Acrescenta Hidden|System aos atributos atuais.</summary>
    public static void SetHiddenSystem(string path)
    {
        try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden | FileAttributes.System); } catch { }
    }
}

using System.IO;
using System.Text.Json;
using TORNENOR.Shared.Native;
using TORNENOR.Shared.Security;

namespace TORNENOR.Shared.Storage;

/// <summary>
/// Login em cache: credentials.dat na pasta de dados, envelope TornenorCrypto de {"email": "..."}.
/// </summary>
public static class CredentialsCache
{
    public sealed record Credenciais(string Email);

    /// <summary>Credencial em cache, ou null se não há, não decifra ou não parseia.</summary>
    public static Credenciais? Read()
    {
        try
        {
            var path = Path.Combine(AppPaths.GetDataDir(), "credentials.dat");
            if (!File.Exists(path)) return null;
            var json = TornenorCrypto.TryDecryptString(File.ReadAllBytes(path));
            if (json == null) return null;
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("email", out var e) && e.ValueKind == JsonValueKind.String
                ? new Credenciais(e.GetString() ?? string.Empty) : null;
        }
        catch
        {
            return null;
        }
    }
}

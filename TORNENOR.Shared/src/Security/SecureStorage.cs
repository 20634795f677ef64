using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TORNENOR.Shared.Native;

namespace TORNENOR.Shared.Security;

/// <summary>
/// Cofres: arquivos *.dat da pasta "cofres" na pasta de dados, cada um envelope TornenorCrypto
/// de um objeto JSON, ex.: {"owned_items": {"pid": {"ref_icao": "SBFZ", "owner_b64": "..."}}}.
/// </summary>
public static class SecureStorage
{
    public static string VaultsDir => Path.Combine(AppPaths.GetDataDir(), "cofres");

    /// <summary>Conteúdo de cada cofre; cofre que não decifra ou não parseia é pulado.</summary>
    public static List<Dictionary<string, JsonElement>> ListAllVaultsData()
    {
        var result = new List<Dictionary<string, JsonElement>>();
        var dir = VaultsDir;
        if (!Directory.Exists(dir)) return result;
        foreach (var arq in Directory.EnumerateFiles(dir, "*.dat"))
        {
            try
            {
                var json = TornenorCrypto.TryDecryptString(File.ReadAllBytes(arq));
                var dict = json == null ? null : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                if (dict != null) result.Add(dict);
            }
            catch { }
        }
        return result;
    }
}

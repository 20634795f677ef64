using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TORNENOR.Shared.Native;
using TORNENOR.Shared.Logging;

namespace TORNENOR.Shared.Storage;

/// <summary>
/// Cache persistente do usuário em JSON (load_all/save_all/SymlinkEntry + helpers).
/// Schema: { "symlinks_externos": { idPasta: {origem,link_atual,sim_atual} },
///           "last_version_seen": "0.0.0", "reval_tray_pendente": false,
///           "aviso_tray_oculto": false, "app_update_adiado_count": 0,
///           "app_update_versao_alvo": "", "tray_boot_reval_data": "", ... }
/// </summary>
public static class UserCache
{
    /// <summary>
    /// One lock covers every read-modify-write of the whole file within this process. It does not
    /// coordinate with other processes writing the same cache.
    /// </summary>
    private static readonly object _cacheLock = new();

    /// <summary>Carrega o cache como dicionario generico de JsonElement.</summary>
    public static Dictionary<string, JsonElement> LoadAll() => LoadAll(out _);

    /// <summary>lido = false quando o arquivo existe mas nao pode ser lido: os setters nao gravam por cima dele.</summary>
    private static Dictionary<string, JsonElement> LoadAll(out bool lido)
    {
        lido = true;
        var path = AppPaths.GetCachePath();
        if (!File.Exists(path))
            return new Dictionary<string, JsonElement>();
        try
        {
            var text = File.ReadAllText(path);
            // A file containing the JSON literal null deserializes to null and is treated as an
            // empty cache.
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text) ?? new();
        }
        catch
        {
            lido = false;
            return new();
        }
    }

    public static bool SaveAll(Dictionary<string, JsonElement> d)
    {
        var path = AppPaths.GetCachePath();
        // The content goes to a .tmp file and is then moved over the cache, so a failed write
        // leaves the previous cache intact.
        var tmp = path + ".tmp";
        try
        {
            var opts = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(tmp, JsonSerializer.Serialize(d, opts));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            // Loga a falha em vez de engolir silenciosamente a excecao.
            SystemLog.Log($"[Registro] Falha gravando user_cache: {ex.GetType().Name}: {ex.Message}");
            // Removing the leftover temp file is best-effort. Its own failure is ignored so that
            // the logged error stays the original one.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            return false;
        }
    }

    // ---- Symlink externo ----
    // symlinks_externos: id_pasta -> {origem, link_atual, sim_atual}

    public sealed record SymlinkEntry(string Origem, string LinkAtual, string SimAtual);

    public static bool RegistrarLinkExterno(string idPasta, string origem, string linkAtual, string simAtual)
    {
        if (string.IsNullOrEmpty(idPasta))
            return false;
        lock (_cacheLock)
        {
            var d = LoadAll(out var lido);
            // Writing after a failed read would replace every other key with the empty dictionary
            // returned by LoadAll.
            if (!lido) return false;
            var map = GetSymlinkMap(d);
            map[idPasta] = JsonSerializer.SerializeToElement(new Dictionary<string, string>
            {
                ["origem"] = origem ?? string.Empty,
                ["link_atual"] = linkAtual ?? string.Empty,
                ["sim_atual"] = simAtual ?? string.Empty,
            });
            // GetSymlinkMap returns a detached copy, so the edited map must be serialized back
            // into d before saving.
            d["symlinks_externos"] = JsonSerializer.SerializeToElement(map);
            return SaveAll(d);
        }
    }

    public static bool RemoverLinkExterno(string idPasta)
    {
        if (string.IsNullOrEmpty(idPasta))
            return false;

        lock (_cacheLock)
        {
            // No lido check is needed here: an unreadable file yields an empty map, so the method
            // returns false before SaveAll.
            var d = LoadAll();
            var map = GetSymlinkMap(d);
            if (!map.ContainsKey(idPasta))
                return false;
            map.Remove(idPasta);
            d["symlinks_externos"] = JsonSerializer.SerializeToElement(map);
            return SaveAll(d);
        }
    }

    public static Dictionary<string, SymlinkEntry> ListarLinksExternos()
    {
        lock (_cacheLock)
        {
            var d = LoadAll();
            var raw = GetSymlinkMap(d);
            var result = new Dictionary<string, SymlinkEntry>(raw.Count);
            foreach (var kv in raw)
            {
                // Entries that are not JSON objects are dropped from the result. Missing fields
                // become empty strings.
                if (kv.Value.ValueKind != JsonValueKind.Object)
                    continue;
                string origem = kv.Value.TryGetProperty("origem", out var o) ? o.GetString() ?? "" : "";
                string linkAtual = kv.Value.TryGetProperty("link_atual", out var lk) ? lk.GetString() ?? "" : "";
                string simAtual = kv.Value.TryGetProperty("sim_atual", out var sm) ? sm.GetString() ?? "" : "";
                result[kv.Key] = new SymlinkEntry(origem, linkAtual, simAtual);
            }
            return result;
        }
    }

    public static bool AtualizarLinkExternoPara(string idPasta, string novoLink, string novoSim)
    {
        if (string.IsNullOrEmpty(idPasta))
            return false;
        lock (_cacheLock)
        {
            // As in RemoverLinkExterno, an unreadable file gives an empty map and returns false
            // without saving.
            var d = LoadAll();
            var map = GetSymlinkMap(d);
            if (!map.TryGetValue(idPasta, out var entry) || entry.ValueKind != JsonValueKind.Object)
                return false;
            // Origem is kept from the stored entry. Only the link and the simulator are replaced.
            string origem = entry.TryGetProperty("origem", out var o) ? o.GetString() ?? "" : "";
            map[idPasta] = JsonSerializer.SerializeToElement(new Dictionary<string, string>
            {
                ["origem"] = origem,
                ["link_atual"] = novoLink ?? string.Empty,
                ["sim_atual"] = novoSim ?? string.Empty,
            });
            d["symlinks_externos"] = JsonSerializer.SerializeToElement(map);
            return SaveAll(d);
        }
    }

    // ---- last_version_seen ----

    public static string GetLastVersionSeen()
    {
        lock (_cacheLock)
        {
            var d = LoadAll();
            // The value defaults to "0.0.0" when the key is absent, not a string, or the file is
            // unreadable.
            if (d.TryGetValue("last_version_seen", out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? "0.0.0";
            return "0.0.0";
        }
    }

    public static bool SetLastVersionSeen(string versao)
    {
        // An empty version is rejected, so "0.0.0" remains the only marker for "never seen".
        if (string.IsNullOrEmpty(versao))
            return false;

        lock (_cacheLock)
        {
            var d = LoadAll(out var lido);
            if (!lido) return false;
            d["last_version_seen"] = JsonSerializer.SerializeToElement(versao);
            return SaveAll(d);
        }
    }

    public static bool GetRevalTrayPendente()
    {
        lock (_cacheLock)
        {
            var d = LoadAll();
            // Only the JSON literal true counts. The string "true" or the number 1 reads as false.
            if (d.TryGetValue("reval_tray_pendente", out var v))
                return v.ValueKind == JsonValueKind.True;
            return false;
        }
    }

    public static bool SetRevalTrayPendente(bool pendente)
    {
        lock (_cacheLock)
        {
            var d = LoadAll(out var lido);
            if (!lido) return false;
            d["reval_tray_pendente"] = JsonSerializer.SerializeToElement(pendente);
            return SaveAll(d);
        }
    }

    public static bool GetAvisoTrayOculto()
    {
        lock (_cacheLock)
        {
            var d = LoadAll();
            if (d.TryGetValue("aviso_tray_oculto", out var v))
                return v.ValueKind == JsonValueKind.True;
            return false;
        }
    }

    public static bool SetAvisoTrayOculto(bool oculto)
    {
        lock (_cacheLock)
        {
            var d = LoadAll(out var lido);
            if (!lido) return false;
            d["aviso_tray_oculto"] = JsonSerializer.SerializeToElement(oculto);
            return SaveAll(d);
        }
    }

    // ---- Adiamento do update do app ----

    public static int GetAppUpdateAdiadoCount()
    {
        lock (_cacheLock)
        {
            var d = LoadAll();
            // A fractional value or one outside the Int32 range reads as 0, the same as a missing
            // key.
            if (d.TryGetValue("app_update_adiado_count", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
                return n;
            return 0;
        }
    }

    public static bool SetAppUpdateAdiadoCount(int count)
    {
        lock (_cacheLock)
        {
            var d = LoadAll(out var lido);
            if (!lido) return false;
            d["app_update_adiado_count"] = JsonSerializer.SerializeToElement(count);
            return SaveAll(d);
        }
    }

    /// <summary>
    /// Versao-alvo do update cujo adiamento esta sendo contado.
    /// </summary>
    public static string GetAppUpdateVersaoAlvo()
    {
        lock (_cacheLock)
        {
            var d = LoadAll();
            if (d.TryGetValue("app_update_versao_alvo", out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? "";
            return "";
        }
    }

    public static bool SetAppUpdateVersaoAlvo(string versao)
    {
        lock (_cacheLock)
        {
            var d = LoadAll(out var lido);
            if (!lido) return false;
            d["app_update_versao_alvo"] = JsonSerializer.SerializeToElement(versao ?? string.Empty);
            return SaveAll(d);
        }
    }

    /// <summary>
    /// Data do ultimo auto-login do Tray feito no boot.
    /// </summary>
    public static string GetTrayAutoLoginData()
    {
        lock (_cacheLock)
        {
            var d = LoadAll();
            if (d.TryGetValue("tray_boot_reval_data", out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? "";
            return "";
        }
    }

    public static bool SetTrayAutoLoginData(string data)
    {
        lock (_cacheLock)
        {
            var d = LoadAll(out var lido);
            if (!lido) return false;
            d["tray_boot_reval_data"] = JsonSerializer.SerializeToElement(data ?? string.Empty);
            return SaveAll(d);
        }
    }

    // --------------------------------------------------------------
    // Helpers
    // --------------------------------------------------------------

    private static Dictionary<string, JsonElement> GetSymlinkMap(Dictionary<string, JsonElement> d)
    {
        // A missing key, or a key that is not an object, yields a fresh empty map rather than an
        // error.
        if (d.TryGetValue("symlinks_externos", out var v) && v.ValueKind == JsonValueKind.Object)
        {
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(v.GetRawText())
                   ?? new Dictionary<string, JsonElement>();
        }
        return new();
    }
}

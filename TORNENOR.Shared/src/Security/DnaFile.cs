using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using TORNENOR.Shared.Native;

namespace TORNENOR.Shared.Security;

/// <summary>
/// Arquivo oculto tornenor_dna.dat dentro de cada pasta vinculada, carrega o
/// fingerprint de qual máquina é dona.
/// Formato:
/// { "id": "abc123", "machine": "guid-da-maquina", "email": "user@example.com",
///   "blacklist": false, "sign": "TORNENOR_SECURE_v3" }
/// Cifrado via TornenorCrypto (TORNENOR_SECURE_v3). Formato legado em Base64 ainda
/// parseado como fallback pra vínculos antigos.
/// </summary>
public static class DnaFile
{
    public const string DnaSignV3 = "TORNENOR_SECURE_v3";
    public const string DnaSignV2 = "TORNENOR_SECURE_v2";
    private const string DnaFilename = "tornenor_dna.dat";

    /// <summary>
    /// Leitura universal do DNA. Detecta formato (cifrado v3 / Base64 legado)
    /// e devolve DnaData normalizado.
    /// Retorna null se arquivo inexistente ou corrompido.
    /// </summary>
    public static DnaData? LerDnaUniversal(string pastaPath)
    {
        var dict = LerDnaJson(pastaPath);
        if (dict == null) return null;

        string sign = TryGetString(dict, "sign");
        string versaoLida = sign switch
        {
            DnaSignV3 => "v3",
            DnaSignV2 => "v2",
            "" => "v1",
            _ => "unknown",
        };

        bool blacklist = TryGetBool(dict, "blacklist")
            || string.Equals(TryGetString(dict, "status"), "BLACKLISTED", StringComparison.OrdinalIgnoreCase);

        return new DnaData(
            Id: TryGetString(dict, "id"),
            Machine: TryGetString(dict, "machine"),
            Email: TryGetString(dict, "email"),
            Blacklist: blacklist,
            Sign: sign,
            VersaoLida: versaoLida
        );
    }

    /// <summary>
    /// JSON do DNA decodificado (cifrado v3 / Base64 legado), como dicionário.
    /// Retorna null se arquivo inexistente ou corrompido.
    /// </summary>
    public static Dictionary<string, JsonElement>? LerDnaJson(string pastaPath)
    {
        var arqPath = Path.Combine(pastaPath, DnaFilename);
        if (!File.Exists(arqPath)) return null;

        try
        {
            var raw = File.ReadAllBytes(arqPath);
            byte[]? plainBytes = TornenorCrypto.TryDecrypt(raw);

            Dictionary<string, JsonElement>? dict;
            if (plainBytes != null)
            {
                var s = Encoding.UTF8.GetString(plainBytes);
                dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(s);
            }
            else
            {
                var rawStr = Encoding.ASCII.GetString(raw).Trim();
                // Legado: bytes são base64 do JSON.
                dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Encoding.UTF8.GetString(
                    Convert.FromBase64String(rawStr)));
            }

            return dict;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Grava DNA no formato v3 (TORNENOR_SECURE). Cifrado AES-256-GCM com chave
    /// derivada do machine_guid.
    /// Retorna true se gravação sucedeu, false se IO falhou.
    /// </summary>
    public static bool GravarDnaV3(string pastaPath, string idPasta, string machineGuid, string email, bool blacklist = false, string? preservarMtimeDe = null)
    {
        var arqPath = Path.Combine(pastaPath, DnaFilename);

        // Preserva o LastWriteTime do DNA (ou de um DNA anterior passado em preservarMtimeDe)
        // através da regravação do arquivo.
        DateTime? savedMtime = null;
        try
        {
            if (!string.IsNullOrEmpty(preservarMtimeDe) && File.Exists(preservarMtimeDe))
                savedMtime = File.GetLastWriteTime(preservarMtimeDe);
            else if (File.Exists(arqPath))
                savedMtime = File.GetLastWriteTime(arqPath);
        }
        catch { }

        var dict = new Dictionary<string, object?>
        {
            ["id"] = idPasta,
            ["machine"] = machineGuid,
            ["email"] = email ?? string.Empty,
            ["blacklist"] = blacklist,
            ["sign"] = DnaSignV3,
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(dict);
        byte[] cipher = TornenorCrypto.Encrypt(json);

        // Remove ReadOnly|Hidden|System do arquivo existente para permitir a regravação.
        if (File.Exists(arqPath))
            WindowsApi.SetNormal(arqPath);

        try
        {
            File.WriteAllBytes(arqPath, cipher);
        }
        catch
        {
            return false;
        }

        // Restaura o mtime antigo. No primeiro vínculo (arquivo recém criado),
        // savedMtime == null e o mtime novo vale.
        if (savedMtime.HasValue)
        {
            try { File.SetLastWriteTime(arqPath, savedMtime.Value); }
            catch { /* best-effort */ }
        }

        // Re-aplica os atributos Hidden|System depois de gravar o conteúdo.
        WindowsApi.SetHiddenSystem(arqPath);

        return true;
    }

    /// <summary>
    /// Helper rápido: checa se DNA na pasta tem blacklist=true.
    /// </summary>
    public static bool DnaEhBlacklisted(string pastaPath)
    {
        var dna = LerDnaUniversal(pastaPath);
        return dna?.Blacklist == true;
    }

    /// <summary>
    /// True se DNA existe, não é blacklisted, machine bate com a informada
    /// e o email do DNA é compatível com o email da sessão atual.
    /// </summary>
    public static bool DnaEhValidoPraMachine(string pastaPath, string machineGuid, string? emailAtual = null)
    {
        var dna = LerDnaUniversal(pastaPath);
        if (dna == null) return false;
        if (dna.Blacklist) return false;
        if (dna.Machine != machineGuid) return false;
        return EmailConfere(dna, emailAtual);
    }

    /// <summary>
    /// True se o e-mail atual é compatível com o registrado no DNA
    /// (iguais, ou algum dos dois vazio).
    /// </summary>
    public static bool EmailConfere(DnaData? dna, string? emailAtual)
    {
        if (dna == null)
            return false;
        if (string.IsNullOrEmpty(emailAtual))
            return true;
        if (string.IsNullOrEmpty(dna.Email))
            return true;
        return string.Equals(dna.Email, emailAtual, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True se DNA existe, NÃO é blacklisted, machine bate com a informada
    /// (mesma máquina), MAS o email do DNA difere do email atual da sessão.
    /// </summary>
    public static bool DnaEhDeOutroUsuario(string pastaPath, string machineGuid, string emailAtual)
    {
        if (string.IsNullOrEmpty(emailAtual)) return false;

        var dna = LerDnaUniversal(pastaPath);
        if (dna == null) return false;
        if (dna.Blacklist) return false;
        if (dna.Machine != machineGuid) return false;
        if (string.IsNullOrEmpty(dna.Email)) return false; // sem email: dono desconhecido
        return !string.Equals(dna.Email, emailAtual, StringComparison.OrdinalIgnoreCase);
    }

    private static string TryGetString(Dictionary<string, JsonElement> d, string key)
    {
        if (!d.TryGetValue(key, out var v)) return string.Empty;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? string.Empty,
            JsonValueKind.Number => v.ToString(),
            _ => string.Empty,
        };
    }

    private static bool TryGetBool(Dictionary<string, JsonElement> d, string key)
    {
        if (!d.TryGetValue(key, out var v)) return false;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => false,
        };
    }

    public sealed record DnaData(
        string Id,
        string Machine,
        string Email,
        bool Blacklist,
        string Sign,
        string VersaoLida
    );
}

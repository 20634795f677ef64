using System;
using System.Security.Cryptography;
using System.Text;
using TORNENOR.Shared.Native;

namespace TORNENOR.Shared.Security;

/// <summary>
/// Envelope TORNENOR (AES-256-GCM com chave derivada do machine_guid).
///
/// Formato do envelope:
/// [0..3] magic "TORNENOR\x9E"  [4] versão = 1  [5..17] nonce 96-bit
/// [17..33] tag GCM 128-bit  [33..] ciphertext
///
/// A chave é 32 bytes derivados deterministicamente do MachineGuid (SHA-256
/// sobre um salt fixo + guid). Troca de máquina invalida os envelopes.
/// </summary>
public static class TornenorCrypto
{
    private static readonly byte[] Magic = { 0x42, 0x4C, 0x47, 0x9E };
    private const byte Version = 1;
    private const int NonceLen = 12;
    private const int TagLen = 16;
    private const int HeaderLen = 5;

    private static readonly object _keyLock = new();
    private static byte[]? _keyCache;

    /// <summary>
    /// Chave simétrica derivada do machine_guid (cache na primeira chamada).
    /// </summary>
    private static byte[] MachineKey()
    {
        if (_keyCache != null) return _keyCache;
        lock (_keyLock)
        {
            return _keyCache ??= SHA256.HashData(
                Encoding.UTF8.GetBytes("<KEY_DERIVATION_SALT>" + HardwareId.GetOrCreateMachineGuid()));
        }
    }

    /// <summary>True se os bytes começam com o magic 'TORNENOR\x9E'.</summary>
    public static bool EhTornenorCifrado(byte[]? blob) =>
        blob is { Length: >= HeaderLen + NonceLen + TagLen }
        && blob[0] == Magic[0] && blob[1] == Magic[1] && blob[2] == Magic[2] && blob[3] == Magic[3];

    /// <summary>Cifra bytes arbitrários num envelope TORNENOR.</summary>
    public static byte[] Encrypt(byte[] plain)
    {
        var key = MachineKey();
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagLen];

        using (var gcm = new AesGcm(key, TagLen))
        {
            gcm.Encrypt(nonce, plain, cipher, tag);
        }

        var output = new byte[HeaderLen + NonceLen + TagLen + cipher.Length];
        output[0] = Magic[0];
        output[1] = Magic[1];
        output[2] = Magic[2];
        output[3] = Magic[3];
        output[4] = Version;
        Buffer.BlockCopy(nonce, 0, output, HeaderLen, NonceLen);
        Buffer.BlockCopy(tag, 0, output, HeaderLen + NonceLen, TagLen);
        Buffer.BlockCopy(cipher, 0, output, HeaderLen + NonceLen + TagLen, cipher.Length);
        return output;
    }

    /// <summary>
    /// Decifra. Retorna null se: não é envelope TORNENOR, versão desconhecida,
    /// MachineGuid diferente (máquina trocada) ou bytes corrompidos.
    /// </summary>
    public static byte[]? TryDecrypt(byte[]? blob)
    {
        if (!EhTornenorCifrado(blob) || blob == null)
            return null;

        try
        {
            if (blob[4] != Version) return null;

            var ctLen = blob.Length - HeaderLen - NonceLen - TagLen;
            if (ctLen < 0) return null;

            var key = MachineKey();
            var nonce = new byte[NonceLen];
            var tag = new byte[TagLen];
            var cipher = new byte[ctLen];
            Buffer.BlockCopy(blob, HeaderLen, nonce, 0, NonceLen);
            Buffer.BlockCopy(blob, HeaderLen + NonceLen, tag, 0, TagLen);
            Buffer.BlockCopy(blob, HeaderLen + NonceLen + TagLen, cipher, 0, ctLen);

            var plain = new byte[ctLen];
            using (var gcm = new AesGcm(key, TagLen))
            {
                gcm.Decrypt(nonce, cipher, tag, plain);
            }

            return plain;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Atalho: cifra string UTF-8 num envelope TORNENOR.</summary>
    public static byte[] EncryptString(string texto) =>
        Encrypt(Encoding.UTF8.GetBytes(texto));

    /// <summary>
    /// Decifra envelope TORNENOR pra string UTF-8.
    /// Retorna null em qualquer falha (ver TryDecrypt).
    /// </summary>
    public static string? TryDecryptString(byte[]? blob)
    {
        var bytes = TryDecrypt(blob);
        return bytes == null ? null : Encoding.UTF8.GetString(bytes);
    }
}

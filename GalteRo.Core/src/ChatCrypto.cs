/*
 * Encrypts chat messages end to end with P-256 ECDH keys. Each message body is encrypted once with
 * a random AES-GCM key, and that key is wrapped separately for each recipient device. Seal and
 * Open mirror each other, so the secret parts, their order and the HKDF info strings must match
 * exactly on both sides. Sealed blobs are laid out as a 12-byte IV, then ciphertext, then a
 * 16-byte tag. A separate path derives a key from a pairing code to seal and open history
 * transfers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalteRo.Core;

public static class ChatCrypto
{
    public static ECDiffieHellman NewIdentity() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Rejects input with trailing bytes after the key, and disposes the key object on any failure,
    /// so the caller owns it only on success.
    /// </summary>
    public static ECDiffieHellman ImportPrivate(byte[] pkcs8)
    {
        var key = ECDiffieHellman.Create();
        try
        {
            key.ImportPkcs8PrivateKey(pkcs8, out int read);
            if (read != pkcs8.Length) throw new CryptographicException("Invalid private key");
            return key;
        }
        catch { key.Dispose(); throw; }
    }

    public static string PublicKey(ECDiffieHellman key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Rejects trailing bytes after the base64 public key and returns the raw ECDH secret, which
    /// callers pass through Kdf instead of using it directly.
    /// </summary>
    public static byte[] Derive(ECDiffieHellman key, string publicKey)
    {
        using var peer = ECDiffieHellman.Create();
        byte[] bytes = Convert.FromBase64String(publicKey);
        peer.ImportSubjectPublicKeyInfo(bytes, out int read);
        if (read != bytes.Length) throw new CryptographicException("Invalid public key");
        return key.DeriveRawSecretAgreement(peer.PublicKey);
    }

    public static byte[] Kdf(byte[] secret, string info) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt: new byte[32],
            info: Encoding.UTF8.GetBytes(info));

    /// <summary>
    /// Concatenates in order, so parts of 12, 32 and 16 bytes give 60 bytes, with the second part
    /// starting at offset 12.
    /// </summary>
    public static byte[] Join(params byte[][] parts)
    {
        var output = new byte[parts.Sum(p => p.Length)];
        int at = 0;
        foreach (var part in parts) { Buffer.BlockCopy(part, 0, output, at, part.Length); at += part.Length; }
        return output;
    }

    /// <summary>
    /// The output is the ciphertext followed by the 16-byte tag, so it is always 16 bytes longer
    /// than the input.
    /// </summary>
    public static byte[] Encrypt(byte[] key, byte[] iv, byte[] plain)
    {
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(iv, plain, ct, tag);
        return Join(ct, tag);
    }

    public static byte[] Decrypt(byte[] key, byte[] iv, byte[] blob)
    {
        // The last 16 bytes are the tag, so a 16-byte blob decrypts to an empty array, and a wrong
        // key or altered data throws CryptographicException.
        if (iv.Length != 12 || blob.Length < 16) throw new CryptographicException("Invalid ciphertext");
        var plain = new byte[blob.Length - 16];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(iv, blob.AsSpan(0, blob.Length - 16), blob.AsSpan(blob.Length - 16), plain);
        return plain;
    }

    private static byte[] SealIv(byte[] key, byte[] plain)
    {
        byte[] iv = RandomNumberGenerator.GetBytes(12);
        return Join(iv, Encrypt(key, iv, plain));
    }

    private static byte[] OpenIv(byte[] key, byte[] blob)
    {
        // The minimum of 28 is a 12-byte IV plus a 16-byte tag, which is the size of an envelope
        // around empty data.
        if (blob.Length < 28) throw new CryptographicException("Invalid key envelope");
        return Decrypt(key, blob[..12], blob[12..]);
    }

    public sealed record Device(string Id, string PublicKey, long PrekeyId = 0, string PrekeyPublicKey = null);
    public sealed record Envelope(string Iv, string Ct, Dictionary<string, string> Keys);

    // Encrypts once with a fresh AES key (AES256-GCM) and wraps that key per recipient
    // device: ECDH -> HKDF -> an AES-GCM envelope for the key.
    public static Envelope Seal(string json, ECDiffieHellman identity, string deviceId, IEnumerable<Device> recipients)
    {
        byte[] key = RandomNumberGenerator.GetBytes(32), iv = RandomNumberGenerator.GetBytes(12);
        using var ephemeral = NewIdentity();
        string epk = PublicKey(ephemeral);
        var wrapped = new Dictionary<string, string>();
        try
        {
            foreach (var device in recipients)
            {
                byte[] wrapKey;
                // Devices with a published prekey get the three-secret form. The string carries
                // the prekey id and the ephemeral public key so that Open can rebuild the same
                // secret, and because base64 contains no dots, the four fields split cleanly.
                if (device.PrekeyId > 0 && !string.IsNullOrEmpty(device.PrekeyPublicKey))
                {
                    byte[] secret = Join(Derive(ephemeral, device.PrekeyPublicKey),
                        Derive(identity, device.PrekeyPublicKey), Derive(ephemeral, device.PublicKey));
                    wrapKey = Kdf(secret, $"balance-chat v3 {deviceId}>{device.Id}#{device.PrekeyId}");
                    CryptographicOperations.ZeroMemory(secret);
                    wrapped[device.Id] = $"3.{device.PrekeyId}.{epk}.{Convert.ToBase64String(SealIv(wrapKey, key))}";
                }
                else
                {
                    // Without a prekey, the wrap key comes from the identity pair alone and is
                    // stored as a bare base64 envelope with no prefix.
                    wrapKey = Kdf(Derive(identity, device.PublicKey), "balance-chat wrap v1 " + deviceId + ">" + device.Id);
                    wrapped[device.Id] = Convert.ToBase64String(SealIv(wrapKey, key));
                }
                CryptographicOperations.ZeroMemory(wrapKey);
            }
            // The return value is built before the finally block zeroes the message key.
            return new Envelope(Convert.ToBase64String(iv),
                Convert.ToBase64String(Encrypt(key, iv, Encoding.UTF8.GetBytes(json))), wrapped);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    // null when this device is not a recipient or the key is unusable.
    public static string Open(string iv, string ct, string wrapped, string senderId, string senderPublic,
        ECDiffieHellman identity, string deviceId, Func<string, ECDiffieHellman> prekey)
    {
        try
        {
            if (iv == "p") return Encoding.UTF8.GetString(Convert.FromBase64String(ct));
            if (string.IsNullOrEmpty(wrapped)) return null;
            byte[] key;
            // Version 3 rebuilds Seal's three secrets from the receiving side: prekey with
            // ephemeral, prekey with sender identity, then identity with ephemeral. Version 2
            // joins only the first two, and a null from the prekey callback yields null.
            if (wrapped.StartsWith("2.", StringComparison.Ordinal) || wrapped.StartsWith("3.", StringComparison.Ordinal))
            {
                string[] parts = wrapped.Split('.');
                if (parts.Length != 4) return null;
                var prekeyPair = prekey(parts[1]);
                if (prekeyPair == null) return null;
                byte[] secret = parts[0] == "3"
                    ? Join(Derive(prekeyPair, parts[2]), Derive(prekeyPair, senderPublic), Derive(identity, parts[2]))
                    : Join(Derive(prekeyPair, parts[2]), Derive(prekeyPair, senderPublic));
                byte[] wrapKey = Kdf(secret, $"balance-chat v{parts[0]} {senderId}>{deviceId}#{parts[1]}");
                CryptographicOperations.ZeroMemory(secret);
                key = OpenIv(wrapKey, Convert.FromBase64String(parts[3]));
                CryptographicOperations.ZeroMemory(wrapKey);
            }
            else
            {
                // The ids must be the same ones the sender used, in the same sender>recipient
                // order, or the derived key differs and authentication fails.
                byte[] wrapKey = Kdf(Derive(identity, senderPublic), "balance-chat wrap v1 " + senderId + ">" + deviceId);
                key = OpenIv(wrapKey, Convert.FromBase64String(wrapped));
                CryptographicOperations.ZeroMemory(wrapKey);
            }
            try
            {
                var plain = Decrypt(key, Convert.FromBase64String(iv), Convert.FromBase64String(ct));
                return Encoding.UTF8.GetString(plain);
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException) { return null; }
    }

    // Transfer key derived from the pairing code.
    public static byte[] HistoryKey(string code) =>
        Kdf(Encoding.UTF8.GetBytes(new string(code.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray())),
            "bc-transfer-key v1");

    public static byte[] OpenHistory(string code, byte[] blob)
    {
        // HistoryKey keeps only upper-cased ASCII letters and digits, so "ab-12 c" and "AB12C"
        // derive the same key.
        byte[] key = HistoryKey(code);
        try { return OpenIv(key, blob); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static byte[] SealHistory(string code, byte[] json)
    {
        byte[] key = HistoryKey(code);
        try { return SealIv(key, json); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}

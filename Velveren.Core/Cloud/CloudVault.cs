using System.Security.Cryptography;

namespace Velveren.Core.Cloud;

/// <summary>
/// Envelope encryption for the Velveren Cloud Vault wire format. Everything that leaves the device passes
/// through here.
///
/// <para>One AEAD primitive everywhere: AES-256-GCM, which folds authentication into the cipher.</para>
///
/// <para>Chunk ids are keyed HMAC-SHA256, never a bare hash of the chunk, so the id in an object key
/// cannot be matched against public data to confirm what the provider holds.</para>
/// </summary>
public sealed class CloudVault
{
    /// <summary>
    /// 32 symbols, so each character carries exactly 5 bits; I, L, O and U are absent.
    /// </summary>
    internal const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int NonceSize = 12;   // GCM standard nonce
    private const int TagSize = 16;     // 128-bit tag

    public byte[] Key { get; }
    public CloudVault(byte[] key) => Key = key;

    /// <summary>A fresh random vault key.</summary>
    public static CloudVault Generate() => new(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The vault key as a grouped string that can be written down or printed and typed back in.
    /// </summary>
    public string RecoveryCode
    {
        get
        {
            // Bits are laid out most-significant first; 32 key bytes give 256 bits, padded with
            // zeros to 260, i.e. 52 characters in 13 groups of 4.
            var bits = new List<byte>(Key.Length * 8);
            foreach (var b in Key)
                for (var i = 7; i >= 0; i--) bits.Add((byte)(b >> i & 1));
            while (bits.Count % 5 != 0) bits.Add(0);

            var chars = new List<char>();
            for (var i = 0; i < bits.Count; i += 5)
            {
                var v = 0;
                for (var k = 0; k < 5; k++) v = v << 1 | bits[i + k];
                chars.Add(Alphabet[v]);
            }

            var groups = new List<string>();
            for (var i = 0; i < chars.Count; i += 4)
                groups.Add(new string(chars.Skip(i).Take(4).ToArray()));
            return string.Join("-", groups);
        }
    }

    /// <summary>Back from a recovery code. Null when it is not a valid one.</summary>
    public static CloudVault? FromRecoveryCode(string code)
    {
        // Letters are upper-cased and anything outside the alphabet, including dashes and spaces,
        // is dropped, so grouping and case do not matter.
        var clean = new string(code.ToUpperInvariant().Where(c => Alphabet.Contains(c)).ToArray());
        // Only the first 256 bits are read back, so the 4 padding bits are never checked.
        if (clean.Length != 52) return null;     // 52 * 5 = 260 bits, 256 of them key, 4 padding

        var bits = new List<byte>(clean.Length * 5);
        foreach (var c in clean)
        {
            var v = Alphabet.IndexOf(c);
            // Unreachable after the filter above, kept as a guard.
            if (v < 0) return null;
            for (var i = 4; i >= 0; i--) bits.Add((byte)(v >> i & 1));
        }

        var key = new byte[32];
        for (var i = 0; i < 256; i += 8)
        {
            byte b = 0;
            for (var k = 0; k < 8; k++) b = (byte)(b << 1 | bits[i + k]);
            key[i / 8] = b;
        }
        return new CloudVault(key);
    }

    /// <summary>Encrypts and authenticates. Returns nonce || ct || tag.</summary>
    public byte[] Seal(byte[] data)
    {
        // A fresh random 12-byte nonce per call; the key itself is never changed, so sealing
        // relies on nonces not repeating.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ct = new byte[data.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(Key, TagSize))
            aes.Encrypt(nonce, data, ct, tag);

        // Output is always 28 bytes longer than the input: 12 nonce plus 16 tag.
        var blob = new byte[NonceSize + data.Length + TagSize];
        nonce.CopyTo(blob, 0);
        ct.CopyTo(blob, NonceSize);
        tag.CopyTo(blob, NonceSize + data.Length);
        return blob;
    }

    /// <summary>
    /// The key-derived chunk id (hex). Keyed, so the id does not give the provider a free membership oracle.
    /// </summary>
    public string ChunkId(ReadOnlySpan<byte> data) =>
        Convert.ToHexString(HMACSHA256.HashData(Key, data)).ToLowerInvariant();

    /// <summary>Decrypts and verifies. Throws BackupException on any corruption or wrong key.</summary>
    public byte[] Open(byte[] data)
    {
        try
        {
            // Anything shorter than 28 bytes cannot hold a nonce and a tag; it gets the same error
            // as a failed tag check.
            if (data.Length < NonceSize + TagSize)
                throw new CryptographicException();
            ReadOnlySpan<byte> nonce = data.AsSpan(0, NonceSize);
            ReadOnlySpan<byte> tag = data.AsSpan(data.Length - TagSize, TagSize);
            ReadOnlySpan<byte> ct = data.AsSpan(NonceSize, data.Length - NonceSize - TagSize);

            var pt = new byte[ct.Length];
            using var aes = new AesGcm(Key, TagSize);
            // A wrong key and tampered data both fail here with the same message; no plaintext is
            // returned unless the tag verifies.
            aes.Decrypt(nonce, ct, tag, pt);
            return pt;
        }
        catch (CryptographicException) { throw new BackupException("Entschlüsselung fehlgeschlagen – falscher Schlüssel oder beschädigte Daten."); }
    }
}

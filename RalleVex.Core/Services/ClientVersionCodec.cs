/*
 * Stores small objects as encrypted binary blobs and handles version numbers kept as whole
 * hundredths. EncryptPayload turns an object into JSON, encrypts it with AES-CBC under a fixed key
 * built once per process, and frames the result as a 4-byte ASCII tag, a 16-byte IV and the
 * ciphertext. DecryptPayload reads that frame back and returns default on any problem. The release
 * and auth helpers wrap these two methods for their payload types. FormatVersion and
 * ParseVersionString convert between hundredths and decimal text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalleVex.Core.Services;

public static class ClientVersionCodec
{
    /// <summary>
    /// Built once, on first use of the class. SHA-256 always gives 32 bytes, so AES runs with a
    /// 256-bit key, and every process derives the same key, so a blob written by one run can be
    /// read by a later one.
    /// </summary>
    private static readonly byte[] KeyMaterial = DeriveKeyMaterial();

    public static byte[] EncryptPayload(object payload)
    {
        string json = JsonSerializer.Serialize(payload);
        byte[] plainBytes = Encoding.UTF8.GetBytes(json);

        using Aes aes = Aes.Create();
        aes.Key = KeyMaterial;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        // Each call gets a fresh random IV, so encrypting the same payload twice gives different
        // bytes. The IV is written into the output because decryption needs it.
        aes.GenerateIV();

        using ICryptoTransform encryptor = aes.CreateEncryptor();
        byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        using MemoryStream ms = new();
        using BinaryWriter writer = new(ms);
        // BinaryWriter.Write(byte[]) writes raw bytes with no length prefix. The layout is
        // therefore fixed at 4 tag bytes, 16 IV bytes, then ciphertext, and DecryptPayload reads
        // at exactly these offsets.
        writer.Write(Encoding.ASCII.GetBytes("LPR1"));
        writer.Write(aes.IV);
        writer.Write(cipherBytes);
        return ms.ToArray();
    }

    public static T? DecryptPayload<T>(byte[] data)
    {
        // 20 bytes is the tag plus the IV. At exactly 20 bytes the ciphertext is empty, decryption
        // throws, and the catch below returns default.
        if (data.Length < 20)
        {
            return default;
        }

        try
        {
            using MemoryStream ms = new(data);
            using BinaryReader reader = new(ms);

            string magic = Encoding.ASCII.GetString(reader.ReadBytes(4));
            if (!string.Equals(magic, "LPR1", StringComparison.Ordinal))
            {
                return default;
            }

            byte[] iv = reader.ReadBytes(16);
            // Everything after the 20-byte header is ciphertext.
            byte[] cipherBytes = reader.ReadBytes(data.Length - 20);

            using Aes aes = Aes.Create();
            aes.Key = KeyMaterial;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using ICryptoTransform decryptor = aes.CreateDecryptor();
            byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            string json = Encoding.UTF8.GetString(plainBytes);
            return JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            // A wrong key, bad padding, a wrong tag or invalid JSON all end as default (null for
            // the payload classes), so callers cannot tell one failure from another.
            return default;
        }
    }

    public static byte[] CreateReleaseBlob(int versionHundredths)
    {
        var payload = new VersionPayload
        {
            H = versionHundredths
        };

        return EncryptPayload(payload);
    }

    public static int? ReadVersionHundredths(byte[] data)
    {
        var payload = DecryptPayload<VersionPayload>(data);
        // Null when the blob could not be read. A readable blob always gives a value, even 0.
        return payload?.H;
    }

    public static byte[] CreateAuthBlob(string host, string user, string password)
    {
        var payload = new AuthPayload
        {
            Host = host,
            User = user,
            Password = password
        };

        return EncryptPayload(payload);
    }

    public static AuthPayload? ReadAuthBlob(byte[] data)
    {
        return DecryptPayload<AuthPayload>(data);
    }

    public sealed class VersionPayload
    {
        /// <summary>
        /// The version multiplied by 100, for example 125 for 1.25.
        /// </summary>
        public int H { get; set; }
    }

    public sealed class AuthPayload
    {
        public string Host { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    public static string FormatVersion(int versionHundredths)
    {
        // Decimal division is exact. 125 becomes "1.25", 5 becomes "0.05", and the invariant
        // culture always uses a dot.
        return (versionHundredths / 100m).ToString("0.00", CultureInfo.InvariantCulture);
    }

    public static int ParseVersionString(string versionText)
    {
        // The invariant parse runs first with commas turned into dots, so "1,5" becomes 1.5. The
        // current-culture parse is tried only when that fails.
        if (!decimal.TryParse(versionText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal invariant)
            && !decimal.TryParse(versionText, NumberStyles.Number, CultureInfo.CurrentCulture, out invariant))
        {
            throw new FormatException($"Ungueltige Versionsnummer: {versionText}");
        }

        // Rounding is away from zero at the midpoint. "1.005" gives 100.5, which rounds to 101,
        // and "1.5" gives 150.
        return (int)Math.Round(invariant * 100m, MidpointRounding.AwayFromZero);
    }

    private static byte[] DeriveKeyMaterial()
    {
        string material = "KEY_MATERIAL_PLACEHOLDER";
        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }
}

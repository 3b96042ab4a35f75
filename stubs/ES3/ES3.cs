// Replacement for Easy Save 3: ES3 static API (Serialize/Deserialize with the settings' compression/encryption, AES byte encryption).
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ES3Internal;
using Newtonsoft.Json;

/// <summary>
/// This stub has only byte serialization and encryption, while Easy Save's ES3 class also saves,
/// loads and checks keys in files and caches.
/// </summary>
public static class ES3
{
    public enum EncryptionType { None, AES }
    public enum CompressionType { None, Gzip }
    public enum Format { JSON }
    public enum ReferenceMode { ByRef, ByValue, ByRefAndValue }

    private const string DefaultPassword = "password";
    private const int SaltSize = 16;
    private const int Iterations = 10000;

    public static byte[] Serialize<T>(T value, ES3Settings settings = null)
    {
        settings ??= new ES3Settings();
        var sb = new StringBuilder();
        using (var sw = new StringWriter(sb, System.Globalization.CultureInfo.InvariantCulture))
        using (var jw = new JsonTextWriter(sw) { Formatting = settings.prettyPrint ? Formatting.Indented : Formatting.None })
        {
            var writer = new ES3Writer(jw, settings);
            writer.WriteValue(value, typeof(T));
        }
        return ApplyOutgoing(new UTF8Encoding(false).GetBytes(sb.ToString()), settings);
    }

    public static T Deserialize<T>(byte[] bytes, ES3Settings settings = null)
    {
        settings ??= new ES3Settings();
        if (bytes == null) throw new ArgumentNullException(nameof(bytes));
        bytes = ApplyIncoming(bytes, settings);
        if (bytes.Length == 0) throw new FormatException("ES3 data is empty.");
        try
        {
            using var sr = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false));
            using var jr = new JsonTextReader(sr) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
            if (!jr.Read()) throw new FormatException("ES3 data holds no value.");
            var reader = new ES3Reader(jr, settings);
            T result = reader.ReadCurrent<T>();
            if (jr.Read() && jr.TokenType != JsonToken.Comment)
                throw new FormatException("ES3 data has content after its value.");
            return result;
        }
        catch (JsonException e)
        {
            throw new FormatException("ES3 data could not be read: " + e.Message, e);
        }
    }

    public static byte[] EncryptBytes(byte[] bytes, string password = null)
    {
        if (bytes == null) throw new ArgumentNullException(nameof(bytes));
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        using var aes = CreateAes(password, salt);
        byte[] cipher = aes.EncryptCbc(bytes, salt, PaddingMode.PKCS7);
        var result = new byte[SaltSize + cipher.Length];
        Buffer.BlockCopy(salt, 0, result, 0, SaltSize);
        Buffer.BlockCopy(cipher, 0, result, SaltSize, cipher.Length);
        return result;
    }

    public static byte[] DecryptBytes(byte[] bytes, string password = null)
    {
        if (bytes == null) throw new ArgumentNullException(nameof(bytes));
        if (bytes.Length < SaltSize * 2 || (bytes.Length - SaltSize) % 16 != 0)
            throw new CryptographicException("Encrypted ES3 data has an invalid length.");
        byte[] salt = new byte[SaltSize];
        Buffer.BlockCopy(bytes, 0, salt, 0, SaltSize);
        using var aes = CreateAes(password, salt);
        return aes.DecryptCbc(new ReadOnlySpan<byte>(bytes, SaltSize, bytes.Length - SaltSize), salt, PaddingMode.PKCS7);
    }

    private static Aes CreateAes(string password, byte[] salt)
    {
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(string.IsNullOrEmpty(password) ? DefaultPassword : password),
            salt, Iterations, HashAlgorithmName.SHA256, 16);
        var aes = Aes.Create();
        aes.Key = key;
        return aes;
    }

    private static byte[] ApplyOutgoing(byte[] bytes, ES3Settings settings)
    {
        if (settings.compressionType == CompressionType.Gzip)
        {
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(bytes, 0, bytes.Length);
            bytes = ms.ToArray();
        }
        if (settings.encryptionType == EncryptionType.AES)
            bytes = EncryptBytes(bytes, settings.Password);
        return bytes;
    }

    private static byte[] ApplyIncoming(byte[] bytes, ES3Settings settings)
    {
        if (settings.encryptionType == EncryptionType.AES)
            bytes = DecryptBytes(bytes, settings.Password);
        if (settings.compressionType == CompressionType.Gzip)
        {
            try
            {
                using var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
                using var ms = new MemoryStream();
                gz.CopyTo(ms);
                bytes = ms.ToArray();
            }
            catch (InvalidDataException e)
            {
                throw new FormatException("ES3 data is not valid gzip: " + e.Message, e);
            }
        }
        return bytes;
    }
}

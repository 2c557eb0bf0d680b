/*
 * Signs and verifies byte content with RSA using PKCS#1 v1.5 padding over SHA-256, and derives a
 * key identifier from the public modulus and exponent. Sign and Verify both call Validate first.
 * It requires content of 1 to 1048576 bytes and a non-null key of at least 3072 bits, and throws
 * otherwise.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CoreToolKit.Utilities;

public static class RsaContentSignature
{
    public const int MaximumContentBytes = 1048576;

    public static byte[] Sign(byte[] content, RSA privateKey)
    {
        Validate(content, privateKey);
        return privateKey.SignData(content, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static bool Verify(byte[] content, byte[] signature, RSA publicKey)
    {
        Validate(content, publicKey);
        if (signature == null) throw new ArgumentNullException(nameof(signature));
        // A signature is as long as the modulus, so a 3072-bit key needs exactly 384 bytes. Any
        // other length returns false without calling VerifyData.
        return signature.Length == publicKey.KeySize / 8
            && publicKey.VerifyData(content, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static string GetKeyId(RSA key)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        if (key.KeySize < 3072) throw new ArgumentException("RSA : au moins 3072 bits requis.", nameof(key));
        var parameters = key.ExportParameters(false);
        var material = Convert.ToBase64String(parameters.Modulus) + ":" + Convert.ToBase64String(parameters.Exponent);
        using var sha = SHA256.Create();
        // The 32-byte SHA-256 hash, with BitConverter's dashes removed, gives 64 uppercase hex
        // characters. It depends only on the public part, so a key pair's private and public
        // halves get the same id.
        return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(material))).Replace("-", "");
    }

    private static void Validate(byte[] content, RSA key)
    {
        if (content == null) throw new ArgumentNullException(nameof(content));
        if (content.Length == 0 || content.Length > MaximumContentBytes) throw new ArgumentOutOfRangeException(nameof(content));
        if (key == null) throw new ArgumentNullException(nameof(key));
        if (key.KeySize < 3072) throw new ArgumentException("RSA : au moins 3072 bits requis.", nameof(key));
    }
}

/*
 * Holds one embedded public key as Base64 text and turns it into an RSA instance that callers use
 * to check license signatures.
 */
using System.Security.Cryptography;

namespace Agent.Services.License;

/// <summary>
/// Public key used to verify license signatures.
/// </summary>
public static class LicensePublicKey
{
    public const string PublicKeyBase64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA8rrfHkty5wFFQCW15u9w78UFbxWWvHOwQvWjZp4avDt++gP5G2gDzVrGGACt/Aa/uAONg1B36Zinap5XwI2ZBqQGMiHqWD7JAtyh8W0/qxppe8YIitp2U9IAqiPCWzGUNXiX1rmjwM+Lvm2SG+hPon+fwAK3ikmNG9prTdZ4lmmv7LIuSsKLQ+2QuxVQnM2JBcSsleNux1pkdhYMgESe+9YiRRO5rD+a3jNfhYdtvDJf7tBZ5ynobTN6AqU1nA60jhmasr6WPBLZoNFmfgGUVf8N5LrTe7aSU4OrvHrG1n379NtQQ4tgwQeasELymkaGHJX/yZvllbulQr5bkzEexwIDAQAB";

    public static RSA CreateVerifier()
    {
        var keyBytes = Convert.FromBase64String(PublicKeyBase64);
        var rsa = RSA.Create();
        // The bytes are parsed as a SubjectPublicKeyInfo structure; the returned RSA belongs to
        // the caller, who must dispose it.
        rsa.ImportSubjectPublicKeyInfo(keyBytes, out _);
        return rsa;
    }
}

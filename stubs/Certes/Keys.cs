// Stand-in for the Certes package (not served by the NuGet feed): RSA keys as used by SslService.
using System.Security.Cryptography;

namespace Certes;

public enum KeyAlgorithm
{
    RS256
}

/// <summary>A private key (RSA) usable to sign ACME requests and certificate requests.</summary>
public interface IKey
{
    KeyAlgorithm Algorithm { get; }

    /// <summary>PKCS#8 PEM of the private key.</summary>
    string ToPem();
}

internal sealed class RsaKey : IKey
{
    public RsaKey(RSA rsa)
    {
        Rsa = rsa;
    }

    public RSA Rsa { get; }

    public KeyAlgorithm Algorithm => KeyAlgorithm.RS256;

    public string ToPem() => Rsa.ExportPkcs8PrivateKeyPem();
}

public static class KeyFactory
{
    public static IKey NewKey(KeyAlgorithm algorithm) => new RsaKey(RSA.Create(2048));

    public static IKey FromPem(string pem)
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return new RsaKey(rsa);
    }
}

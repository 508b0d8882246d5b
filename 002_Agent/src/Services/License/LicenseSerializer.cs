/*
 * Splits a license string into a Base64 JSON payload and a Base64 signature, decodes both,
 * deserializes the payload into a license model and checks the signature over the payload bytes
 * with the embedded RSA key. Every failure comes back as a null license, false and a message
 * instead of an exception, so callers only inspect the tuple.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Agent.Models;

namespace Agent.Services.License;

/// <summary>
/// Deserializes and verifies license strings in "base64(payload).base64(signature)" format.
/// </summary>
public static class LicenseSerializer
{
    /// <summary>
    /// Deserialize and verify a license string.
    /// </summary>
    /// <param name="licenseData">License data in "payload.signature" format (Base64).</param>
    /// <returns>Tuple of (license, isValid, errorMessage).</returns>
    public static (Agent.Models.License? license, bool isValid, string errorMessage) DeserializeAndVerify(
        string licenseData)
    {
        if (string.IsNullOrWhiteSpace(licenseData))
            return (null, false, "License data is empty");

        // Format: "payloadBase64.signatureBase64"
        var parts = licenseData.Trim().Split('.');
        // A string with no dot or more than one, such as "a.b.c", fails here; standard Base64 text
        // never contains a dot.
        if (parts.Length != 2)
            return (null, false, "Invalid license format: expected 'payload.signature'");

        var payloadBase64 = parts[0];
        var signatureBase64 = parts[1];

        byte[] payloadBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(payloadBase64);
        }
        catch (FormatException)
        {
            return (null, false, "Invalid license: payload is not valid Base64");
        }

        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return (null, false, "Invalid license: signature is not valid Base64");
        }

        // Deserialize payload
        Agent.Models.License? license;
        try
        {
            var payloadJson = Encoding.UTF8.GetString(payloadBytes);
            // Case-insensitive matching lets payload keys such as "endDate" bind to EndDate.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            license = JsonSerializer.Deserialize<Agent.Models.License>(payloadJson, options);

            if (license == null)
                return (null, false, "Invalid license: deserialization returned null");
        }
        catch (JsonException ex)
        {
            return (null, false, "Invalid license JSON: " + ex.Message);
        }

        // Verify signature
        try
        {
            using var rsa = LicensePublicKey.CreateVerifier();
            // Verification runs on the exact decoded payload bytes with SHA-256 and PKCS#1 v1.5
            // padding, so any changed byte in the payload, even whitespace, fails.
            var isValid = rsa.VerifyData(payloadBytes, signatureBytes,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            if (!isValid)
                return (null, false, "Invalid license: signature verification failed");
        }
        catch (CryptographicException ex)
        {
            return (null, false, "Invalid license: cryptographic error: " + ex.Message);
        }

        // The license is parsed before the check but returned only once the signature passes.
        return (license, true, string.Empty);
    }
}

/*
 * Plain data holders for certificate work: the outcome of a request or finalize step, one
 * certificate found saved on disk, and what a live TLS endpoint presented.
 */
using Agent;

namespace Agent.Services;

using System.Security.Cryptography;

public class SslRequestResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Stays empty on success.
    /// </summary>
    public string Error { get; set; } = "";
    public string Domain { get; set; } = "";
    public string CertPath { get; set; } = "";
    public DateTime ExpiryDate { get; set; }
    
}

public class SslCertificateInfo
{
    public string Domain { get; set; } = "";
    public string[] Files { get; set; } = Array.Empty<string>();
    public DateTime IssuedDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    
}

public class DomainCertificateInfo
{
    public bool HasCertificate { get; set; }
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    /// <summary>
    /// Whole days left before NotAfter, negative once the certificate has expired.
    /// </summary>
    public int DaysRemaining { get; set; }
    public string Subject { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    
}

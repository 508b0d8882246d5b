/*
 * Holds the fields of a licence payload and the status judged from it. EndDate is nullable, and
 * LicenseStatus carries its flags together with the License it was judged from, which may itself
 * be null.
 */
namespace Agent.Models;

/// <summary>
/// The signed payload of a licence (see LicenseSerializer).
/// </summary>
public class License
{
    public int LicenseVersion { get; set; }
    public string LicenseType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string LicensedTo { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public List<string> Products { get; set; } = new();
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

public class LicenseStatus
{
    public bool IsValid { get; set; }
    public bool IsExpired { get; set; }
    public bool IsTrial { get; set; }
    public bool IsPerpetual { get; set; }
    public bool IsService { get; set; }
    public bool IsCompany { get; set; }
    public int DaysRemaining { get; set; }
    /// <summary>
    /// ErrorMessage starts empty rather than null, so it can be tested for emptiness without a null
    /// check.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
    public License? License { get; set; }
}

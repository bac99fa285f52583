namespace ObroBex.Services;

/// <summary>
/// The saved licence: the first five values are the lines of the licence file; the rest come from
/// the server's licence details.
/// </summary>
public class LicenseInfo
{
    public string LicenseKey { get; set; } = "";
    public string ActivationDate { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string? ExpiresAt { get; set; }
    public string? OwnerName { get; set; }
    public string? OwnerEmail { get; set; }
}

public class ActivationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public ErrorCategory? ErrorCategory { get; set; }
    public string? TroubleshootingInfo { get; set; }
}

public enum ErrorCategory
{
    Network,
    Expired,
    Blocked,
    InvalidKey,
    NotAssigned,
    LimitReached,
    Unknown
}

namespace MelveVo.Plugin.Tax.TaxJar;

/// <summary>
/// Represents the licence status told by the licence server (the default value blocks)
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// The licence is refused or could not be checked (a serial number is set)
    /// </summary>
    Expired = 0,

    /// <summary>
    /// The trial period has ended or could not be checked (no serial number)
    /// </summary>
    TrialExpired = 1,

    /// <summary>
    /// The trial period runs
    /// </summary>
    Trial = 2,

    /// <summary>
    /// The licence is valid
    /// </summary>
    Valid = 3
}

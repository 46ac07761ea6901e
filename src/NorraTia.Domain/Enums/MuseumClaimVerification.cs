namespace NorraTia.Domain.Enums;

/// <summary>
/// How a museum claim was verified.
/// </summary>
public enum MuseumClaimVerification
{
    /// <summary>Manually verified by an admin.</summary>
    Manual = 0,

    /// <summary>Verified because the requester's email domain matches the registry website domain.</summary>
    EmailDomainMatch = 1,
    EmailDomain = 2
}

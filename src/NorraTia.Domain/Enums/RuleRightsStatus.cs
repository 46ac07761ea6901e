namespace NorraTia.Domain.Enums;

/// <summary>
/// Rights status of a rule source document.
/// </summary>
public enum RuleRightsStatus
{
    PublicDomain = 0,
    PublicDomainPendingVerification = 1
}

namespace NorraTia.Domain.Entities;

/// <summary>
/// Why an email domain is blocked.
/// </summary>
public enum BlockedDomainCategory
{

}

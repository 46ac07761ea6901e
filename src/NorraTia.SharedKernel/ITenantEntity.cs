namespace NorraTia.SharedKernel;

/// <summary>
/// An entity owned by one organization (tenant); the DbContext stamps and filters on it.
/// </summary>
public interface ITenantEntity
{
    Guid OrganizationId { get; set; }
}

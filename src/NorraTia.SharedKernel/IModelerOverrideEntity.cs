namespace NorraTia.SharedKernel;

/// <summary>
/// A row that is either platform-wide (<see cref="OrganizationId"/> null) or a tenant's
/// override of it.
/// </summary>
public interface IModelerOverrideEntity
{
    Guid? OrganizationId { get; }
}

namespace NorraTia.SharedKernel;

/// <summary>
/// An entity a modeler may override per tenant. Rows with a null <see cref="OrganizationId"/> are
/// global (platform) rows visible to every tenant; rows with a value belong to that tenant and
/// win over the global row with the same key.
/// </summary>
public interface IModelerOverrideEntity
{
    Guid? OrganizationId { get; }
}

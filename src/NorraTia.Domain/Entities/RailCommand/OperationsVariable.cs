/*
 * Declares a named variable on a layout for an organization, with a type, a default value kept as
 * a string, and an optional group name.
 */
using System;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class OperationsVariable : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }

    public string Name { get; private set; } = string.Empty;
    public VariableType VariableType { get; private set; }
    /// <summary>
    /// Stored as text whatever VariableType says, so any conversion happens wherever the value is
    /// read.
    /// </summary>
    public string DefaultValue { get; private set; } = string.Empty;
    public string? GroupName { get; private set; }
    public bool IsLocked { get; private set; }
    public Guid? OverriddenById { get; private set; }
    public virtual NorraTia.Domain.Identity.ApplicationUser? OverriddenBy { get; private set; }

    private OperationsVariable() { }

    public static OperationsVariable Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        VariableType variableType,
        string defaultValue,
        string? groupName = null)
    {
        // Only the name is checked, and it is stored untrimmed; the default value is not compared
        // against the variable type.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Variable name is required", nameof(name));

        return new OperationsVariable
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name,
            VariableType = variableType,
            DefaultValue = defaultValue,
            GroupName = groupName,
            CreatedAt = DateTime.UtcNow
        };
    }
}

/*
 * Records which device address, on which connection, drives one layout element, and both Create
 * and UpdateAddress keep that address non-negative. Create sets only the identity, target and
 * address fields. Description is set afterward through SetDescription, while GroupId and Priority
 * keep their defaults and IsActive starts true.
 */
using System;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Binds a physical device address on a connection to an element in the Layout Builder.
/// </summary>
[ModelerOverride]
public class HardwareBinding : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public Guid ConnectionId { get; private set; }

    /// <summary>
    /// Protocol address of the bound device; never negative.
    /// </summary>
    public int ProtocolAddress { get; private set; }

    public HardwareBindingTarget TargetType { get; private set; }
    public Guid TargetElementId { get; private set; }
    public string? Description { get; private set; }
    public bool IsActive { get; private set; } = true;
    public Guid? GroupId { get; private set; }
    public int Priority { get; private set; }

    private HardwareBinding() { }

    public static HardwareBinding Create(
        Guid layoutId,
        Guid organizationId,
        Guid connectionId,
        int protocolAddress,
        HardwareBindingTarget targetType,
        Guid targetElementId)
    {
        // Zero passes and only negative values are rejected, so -1 throws while 0 is stored.
        if (protocolAddress < 0)
            throw new ArgumentException("Protocol address must be non-negative", nameof(protocolAddress));

        return new HardwareBinding
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            ConnectionId = connectionId,
            ProtocolAddress = protocolAddress,
            TargetType = targetType,
            TargetElementId = targetElementId,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetDescription(string? description)
    {
        // No length or content check is applied here, and null clears the description.
        Description = description;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateAddress(Guid connectionId, int protocolAddress)
    {
        // The check runs before either field is assigned, so a rejected address leaves the old
        // connection and the old address both in place.
        if (protocolAddress < 0)
            throw new ArgumentException("Protocol address must be non-negative", nameof(protocolAddress));

        ConnectionId = connectionId;
        ProtocolAddress = protocolAddress;
        UpdatedAt = DateTime.UtcNow;
    }
}

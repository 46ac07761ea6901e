/*
 * Defines a decoder profile record that is built only through the Create factory, which requires a
 * non-blank name and manufacturer and stores all text exactly as given, without trimming.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class DecoderProfile : BaseEntity
{
    /// <summary>
    /// Create never sets this, so it starts as null; the setter is public, so an owning
    /// organization can only be assigned after construction.
    /// </summary>
    public Guid? OrganizationId { get; set; }

    public bool IsBuiltIn { get; private set; }

    public string Name { get; private set; } = string.Empty;

    public string Manufacturer { get; private set; } = string.Empty;

    public string Capability { get; private set; } = string.Empty;

    private DecoderProfile() { }

    public static DecoderProfile Create(string name, string manufacturer, string capability, bool isBuiltIn)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(manufacturer))
            throw new ArgumentException("Manufacturer is required", nameof(manufacturer));

        return new DecoderProfile
        {
            Name = name,
            Manufacturer = manufacturer,
            Capability = capability,
            IsBuiltIn = isBuiltIn,
            CreatedAt = DateTime.UtcNow,
        };
    }
}

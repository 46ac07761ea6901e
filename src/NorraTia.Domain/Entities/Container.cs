using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tier-0 anchor entity for the unified supply-chain data fabric.
/// A container is the ONLY multi-mode (rail + vessel + truck) unit in the cargo
/// hierarchy: one ISO 6346-identified boxcar rides rail, and later a vessel and a
/// truck chassis — the same <c>ContainerLocation</c> row unifies all three,
/// which is the whole point of d-68-49.
///
/// Anchor, not a thing the fabric is built around — the freight-operation hierarchy
/// is the reference CONSUMER, not the center; everything here is parameterized.
/// </summary>
public class Container : BaseEntity
{
    /// <summary>
    /// International ISO 6346 equipment identifier: 4 letters (category + owner) +
    /// 6 digits + 1 check digit, normalized uppercase. The public container
    /// identifier; the internal Guid PK isn't a stable public identifier.
    /// </summary>
    public string Iso6346Id { get; private set; } = string.Empty;

    /// <summary>
    /// Guid.Empty is refused at creation.
    /// </summary>
    public Guid OwnerOrgId { get; private set; }

    /// <summary>
    /// ISO 6346 size-type code (first 2 chars = length, next 2 = height/type, e.g.
    /// 22G1). 4 chars max; null when an operator doesn't record the size code.
    /// </summary>
    public string? SizeType { get; private set; }

    /// <summary>
    /// Nominal length, meters. Decimal, not int — containers are routinely
    /// half-lengths (6.1m/20ft, 9.1m/30ft), where an int would force a lossy pick of
    /// either 6=20ft or 12=40ft.
    /// </summary>
    public decimal Length { get; private set; }

    /// <summary>
    /// Nominal height, meters — decimal for the same reason as Length
    /// (2.591m = 8ft6in high-cube, the 40HC narrowing).
    /// </summary>
    public decimal Height { get; private set; }

    /// <summary>
    /// ISO 6346 Tare weight (empty). Regulatory metadata constant per SKU; the
    /// per-trip weight reality is the ContainerLocation.LoadStatus tier (d-68-54).
    /// </summary>
    public decimal TareWeightKg { get; private set; }

    /// <summary>ISO 6346 Max gross rating — tare + payload ceiling.</summary>
    public decimal MaxGrossWeightKg { get; private set; }

    /// <summary>
    /// Stored as given; Create does not validate it.
    /// </summary>
    public ContainerEquipmentClass EquipmentClass { get; private set; }

    /// <summary>
    /// Fixed at registration — ISO 6346 equipment ownership already holds before the
    /// fabric records it, so this defaults to the current UTC time when the importer
    /// doesn't know the real acquisition date.
    /// </summary>
    public DateTime OwnedSince { get; private set; }

    /// <summary>
    /// Lifecycle disposition. Lost and Scrapped are terminal; Active and InRepair are not.
    /// </summary>
    public ContainerDisposition Disposition { get; private set; }

    /// <summary>
    /// Private so EF Core can materialise rows; new containers go through Create.
    /// </summary>
    private Container() { } // For EF Core

    public static Container Create(
        string iso6346Id,
        Guid ownerOrgId,
        decimal length,
        decimal height,
        decimal tareWeightKg,
        decimal maxGrossWeightKg,
        ContainerEquipmentClass equipmentClass,
        DateTime? ownedSince = null,
        string? sizeType = null,
        string? createdBy = null)
    {
        if (ownerOrgId == Guid.Empty)
            throw new ArgumentException("OwnerOrgId is required", nameof(ownerOrgId));

        // Null becomes empty, then it is trimmed and upper-cased before the format and check-digit
        // test, so lower-case input is accepted.
        var normalizedId = (iso6346Id ?? string.Empty).Trim().ToUpperInvariant();
        if (!ContainerIso6346.IsValid(normalizedId))
            throw new ArgumentException(
                $"'{iso6346Id}' is not a valid ISO 6346 container ID (check format + check-digit)",
                nameof(iso6346Id));

        if (length <= 0)
            throw new ArgumentException("Length must be positive", nameof(length));

        if (height <= 0)
            throw new ArgumentException("Height must be positive", nameof(height));

        // Tare may be zero but not negative; gross must be positive and at least the tare.
        if (tareWeightKg < 0)
            throw new ArgumentException("TareWeightKg cannot be negative", nameof(tareWeightKg));

        if (maxGrossWeightKg <= 0)
            throw new ArgumentException("MaxGrossWeightKg must be positive", nameof(maxGrossWeightKg));

        if (tareWeightKg > maxGrossWeightKg)
            throw new ArgumentException("TareWeightKg cannot exceed MaxGrossWeightKg", nameof(tareWeightKg));

        // Size code is trimmed, limited to 4 characters and stored upper-case, or null if blank.
        if (!string.IsNullOrWhiteSpace(sizeType) && sizeType.Trim().Length > 4)
            throw new ArgumentException("SizeType exceeds 4 characters", nameof(sizeType));

        var ownedSinceValue = ownedSince ?? DateTime.UtcNow;
        // Same 5-minute clock slack as OccurredAt in ContainerLocation.
        if (ownedSinceValue > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException(
                "OwnedSince cannot be more than 5 minutes in the future", nameof(ownedSince));

        return new Container
        {
            Iso6346Id = normalizedId,
            OwnerOrgId = ownerOrgId,
            BicOwnerCode = normalizedId[..3],
            SizeType = string.IsNullOrWhiteSpace(sizeType) ? null : sizeType.Trim().ToUpperInvariant(),
            Length = length,
            Height = height,
            TareWeightKg = tareWeightKg,
            MaxGrossWeightKg = maxGrossWeightKg,
            EquipmentClass = equipmentClass,
            OwnedSince = ownedSinceValue,
            Disposition = ContainerDisposition.Active,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    public string BicOwnerCode { get; private set; } = string.Empty;

    /// <summary>
    /// Lost and Scrapped are terminal, so only Active and InRepair may change here.
    /// </summary>
    public void MarkInRepair()
    {
        if (Disposition is ContainerDisposition.Lost or ContainerDisposition.Scrapped)
            throw new InvalidOperationException(
                $"Cannot mark in-repair from terminal disposition {Disposition}");
        Disposition = ContainerDisposition.InRepair;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ReturnToActive()
    {
        if (Disposition is ContainerDisposition.Lost or ContainerDisposition.Scrapped)
            throw new InvalidOperationException(
                $"Cannot return to active from terminal disposition {Disposition}");
        Disposition = ContainerDisposition.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Allowed from any disposition, including Scrapped.
    /// </summary>
    public void MarkLost()
    {
        Disposition = ContainerDisposition.Lost;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Allowed from any disposition, including Lost.
    /// </summary>
    public void Scrap()
    {
        Disposition = ContainerDisposition.Scrapped;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Lost/Scrapped are terminal; Active/InRepair are not.</summary>
    public bool IsTerminal() => Disposition is ContainerDisposition.Lost or ContainerDisposition.Scrapped;
}

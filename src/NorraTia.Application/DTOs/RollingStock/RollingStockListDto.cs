/*
 * Compact row model for listing rolling stock items. It carries identity, road and model info,
 * condition, value, location and photo, duplicate and listing flags, the prototype link and the
 * international identifier fields, but none of the specification, purchase or media detail held by
 * RollingStockDto.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.RollingStock;

public class RollingStockListDto
{
    public Guid Id { get; set; }
    public string ReportingMark { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public RollingStockType Type { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string Scale { get; set; } = string.Empty;
    public ItemCondition Condition { get; set; }
    public decimal? CurrentValue { get; set; }
    public string? LocationName { get; set; }
    public string? PrimaryPhotoUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsDuplicate { get; set; }
    public Guid? ParentItemId { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Name, IdentificationSystem and DerivedStatus use the same defaults as RollingStockDto
    /// (empty, RMCS, "Active"). A row and a detail view built from the same item without these set
    /// therefore agree.
    /// </summary>
    public IdentificationSystem IdentificationSystem { get; set; } = IdentificationSystem.RMCS;
    public bool HasActiveListing { get; set; }
    public string DerivedStatus { get; set; } = "Active";
    public PostSaleAction? DefaultPostSaleAction { get; set; }
    public bool HasPrototypeMatch { get; set; }
    public Guid? PrototypeId { get; set; }
    /// <summary>
    /// PrototypeMuseumSource has no counterpart in RollingStockDto and exists only on this row
    /// model.
    /// </summary>
    public string? PrototypeMuseumSource { get; set; }

    // ─── International Identifiers ───
    public string? EuropeanVehicleNumber { get; set; }
    public string? VehicleKeeperMarking { get; set; }
    public string? CountryCode { get; set; }
    public string? ChineseTypePrefix { get; set; }
    public string? ChineseSerialNumber { get; set; }
    public string? ChineseTypeName { get; set; }
    public string? JapaneseClassCode { get; set; }
    public string? JapaneseSeriesNumber { get; set; }
    public string? JapaneseUnitNumber { get; set; }
    public string? IndianZonalCode { get; set; }
    public string? IndianSerialNumber { get; set; }
    public string? IndianHindiAbbreviation { get; set; }
    public string? OsjdCode { get; set; }
    public string? AustralianOperatorCode { get; set; }
    public string? AustralianClassNumber { get; set; }
    public string? UrvisIdentifier { get; set; }
    public string? CustomIdentifier { get; set; }
}

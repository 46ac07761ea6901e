using NorraTia.Application.DTOs.RollingStock;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Query to get public rolling stock info by ID (no auth, used for QR code scanning)
/// Does NOT filter by TenantId — returns read-only fields suitable for public display
/// </summary>
public class GetRollingStockByIdPublicQuery : IQuery<RollingStockPublicDto>
{
    /// <summary>
    /// Read-only after construction, unlike the authenticated query's settable Id.
    /// </summary>
    public Guid Id { get; }

    public GetRollingStockByIdPublicQuery(Guid id)
    {
        Id = id;
    }
}

/// <summary>
/// Simplified read-only DTO for public QR code scanning (no auth required).
/// Does NOT expose BrandId or BrandName.
/// </summary>
public class RollingStockPublicDto
{
    /// <summary>
    /// Basic fields here are sent to anyone holding the id, whatever IsPublicQr says.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ReportingMark { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public string? EquipmentType { get; set; }
    public string? Era { get; set; }
    /// <summary>
    /// Null either because the item is private or because it has no notes; a caller cannot tell
    /// which.
    /// </summary>
    public string? Notes { get; set; }
    public bool IsPublicQr { get; set; }
    /// <summary>
    /// Thumbnail if present, else the stored image; primary first, then lowest DisplayOrder.
    /// </summary>
    public string? PrimaryPhotoUrl { get; set; }
    public string? OrganizationName { get; set; }
}

/*
 * Holds a vendor's catalogue listing for one product as plain settable properties, all optional,
 * with no validation or behaviour of its own.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class VendorProduct : BaseEntity
{
    public string? Name { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? Scale { get; set; }
    public decimal? Price { get; set; }
    public bool IsAvailable { get; set; }
    public string? VendorName { get; set; }
    public string? ProductUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string? Description { get; set; }
}

/*
 * Records the price, stock state and link for one product at one retailer, tied together by the
 * two ids. Create and UpdateAvailability both stamp LastCheckedAt with the current UTC time, so it
 * marks the latest price or stock write. SetUrl changes the link without touching that timestamp.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Model;

/// <summary>
/// Product availability at specific retailers
/// </summary>
public class ModelProductAvailability : BaseEntity
{
    public Guid ProductId { get; private set; }
    public Guid RetailerId { get; private set; }
    public decimal? Price { get; private set; }
    public bool? InStock { get; private set; }
    public string? Url { get; private set; }
    public DateTimeOffset? LastCheckedAt { get; private set; }
    public string? DataStatus { get; private set; }

    // Navigation Properties
    public ModelProduct Product { get; private set; } = null!;
    public ModelRetailer Retailer { get; private set; } = null!;

    private ModelProductAvailability() { }

    public static ModelProductAvailability Create(
        Guid productId,
        Guid retailerId,
        decimal? price = null,
        bool? inStock = null,
        string? url = null)
    {
        return new ModelProductAvailability
        {
            ProductId = productId,
            RetailerId = retailerId,
            Price = price,
            InStock = inStock,
            Url = url,
            LastCheckedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Both values are overwritten as given, so passing null for either one clears the stored value
    /// rather than keeping it.
    /// </summary>
    public void UpdateAvailability(decimal? price, bool? inStock)
    {
        Price = price;
        InStock = inStock;
        LastCheckedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// LastCheckedAt is left unchanged here, because it tracks price and stock checks only.
    /// </summary>
    public void SetUrl(string? url)
    {
        Url = url;
    }
}

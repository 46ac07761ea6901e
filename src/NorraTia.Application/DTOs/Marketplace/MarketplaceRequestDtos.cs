namespace NorraTia.Application.DTOs.Marketplace;

/// <summary>
/// A new marketplace listing; Type names a ListingCategory.
/// </summary>
public class CreateListingDto
{
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string Currency { get; set; } = "USD";
    public bool IsNegotiable { get; set; }
    public Guid? ItemId { get; set; }
    public string? Condition { get; set; }
    public string? Manufacturer { get; set; }
    public string? Scale { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<Guid> PhotoIds { get; set; } = new();
}

/// <summary>
/// New details of an existing listing.
/// </summary>
public class UpdateListingDto
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public bool IsNegotiable { get; set; }
    public string? Condition { get; set; }
    public string? Manufacturer { get; set; }
    public string? Scale { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<Guid> PhotoIds { get; set; } = new();
}

/// <summary>
/// A buyer's offer on an active listing.
/// </summary>
public class CreateOfferDto
{
    public Guid ListingId { get; set; }
    public decimal Amount { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// The seller's answer to an offer: Action is accept, decline or counter (counter needs CounterAmount).
/// </summary>
public class RespondToOfferDto
{
    public string Action { get; set; } = string.Empty;
    public string? Response { get; set; }
    public decimal? CounterAmount { get; set; }
}

/// <summary>
/// A purchase of an active listing; SuccessUrl is where checkout returns to.
/// </summary>
public class CreateTransactionDto
{
    public Guid ListingId { get; set; }
    public string? SuccessUrl { get; set; }
}

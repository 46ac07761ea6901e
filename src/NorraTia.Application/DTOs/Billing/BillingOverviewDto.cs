using Stripe;

namespace NorraTia.Application.DTOs.Billing;

/// <summary>
/// UI-focused subscription display model for the Billing page, with no entity or
/// Stripe types leaking through.
/// </summary>
public class BillingOverviewDto
{
    /// <summary>The local subscription record for the billing plan, or null if
    /// there is none.</summary>
    public SubscriptionDto? Subscription { get; set; }

    /// <summary>Whether <see cref="Subscription"/> is present and its status is
    /// <c>Active</c> or <c>Trialing</c>.</summary>
    public bool HasActiveSubscription =>
        Subscription is not null
        && (Subscription.Status == "Active" || Subscription.Status == "Trialing");

    public BillingUsageDto Usage { get; set; } = new();
    public List<StripePaymentMethodDto> PaymentMethods { get; set; } = new();
    public List<StripeInvoiceDto> Invoices { get; set; } = new();
    /// <summary>
    /// This stays null until a Stripe customer exists for the organization.
    /// </summary>
    public string? StripeCustomerId { get; set; }
}

/// <summary>
/// Inventory, storage, AI and photo usage for the current billing plan.
/// </summary>
public class BillingUsageDto
{
    public int InventoryItemsUsed { get; set; }
    public int InventoryItemsLimit { get; set; }
    /// <summary>
    /// A limit of zero or below reports 0% rather than dividing by zero. Overuse is capped at 100%;
    /// for example 150 used out of 100 shows 100.
    /// </summary>
    public decimal InventoryPercentUsed =>
        InventoryItemsLimit <= 0 ? 0m : Math.Min(100m, (decimal)InventoryItemsUsed / InventoryItemsLimit * 100m);

    /// <summary>Storage in bytes.</summary>
    public long StorageUsedBytes { get; set; }
    public long StorageLimitBytes { get; set; }
    /// <summary>
    /// Uses binary gigabytes, 1024 cubed bytes, so 5368709120 bytes gives 5 GB.
    /// </summary>
    public decimal StorageUsedGB => StorageUsedBytes / (decimal)(1024L * 1024L * 1024L);
    public decimal StorageLimitGB => StorageLimitBytes / (decimal)(1024L * 1024L * 1024L);
    /// <summary>
    /// This follows the same guard and 100% cap as InventoryPercentUsed, so zero or negative limits
    /// read as 0%.
    /// </summary>
    public decimal StoragePercentUsed =>
        StorageLimitBytes <= 0 ? 0m : Math.Min(100m, (decimal)StorageUsedBytes / StorageLimitBytes * 100m);

    public int AiAnalysesUsed { get; set; }
    public int AiAnalysesLimit { get; set; }
    /// <summary>
    /// This also returns 0% when there is no positive limit.
    /// </summary>
    public decimal AiPercentUsed =>
        AiAnalysesLimit <= 0 ? 0m : Math.Min(100m, (decimal)AiAnalysesUsed / AiAnalysesLimit * 100m);

    public int PhotosUsed { get; set; }
    /// <summary>
    /// No percentage is derived for photos, so callers compute their own.
    /// </summary>
    public int PhotosLimit { get; set; }
}

/// <summary>
/// A Stripe payment method's sanitized display fields - no Stripe object leaks
/// past the service layer.
/// </summary>
public class StripePaymentMethodDto
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string Last4 { get; set; } = string.Empty;
    public int? ExpMonth { get; set; }
    public int? ExpYear { get; set; }
    public bool IsDefault { get; set; }

    /// <summary>"VISA •••• 4242" for cards, the upper-cased type and last four digits otherwise.</summary>
    public string DisplayName => Type == "card" ? $"{Brand.ToUpperInvariant()} •••• {Last4}" : $"{Type.ToUpperInvariant()} •••• {Last4}";

    /// <summary>"09/27", or empty when the month or year is missing.</summary>
    public string ExpiryDisplay => ExpMonth is null || ExpYear is null ? string.Empty : $"{ExpMonth:D2}/{ExpYear % 100:D2}";
}

/// <summary>
/// A Stripe invoice's sanitized display fields - no Stripe object leaks past
/// the service layer.
/// </summary>
public class StripeInvoiceDto
{
    public string Id { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long AmountDueCents { get; set; }
    public long AmountPaidCents { get; set; }
    /// <summary>
    /// Defaults to "usd" when the caller leaves Currency unset.
    /// </summary>
    public string Currency { get; set; } = "usd";
    public DateTime CreatedAt { get; set; }
    public string? PdfUrl { get; set; }

    /// <summary>Amount paid in dollars (cents / 100).</summary>
    public decimal AmountDisplay => AmountPaidCents / 100m;

    /// <summary>"Paid", "Open", "Draft", "Void", "Uncollectible" - Stripe's own
    /// status, title-cased for display; any other status is shown as is.</summary>
    public string StatusDisplay => Status switch
    {
        "paid" => "Paid",
        "open" => "Open",
        "draft" => "Draft",
        "uncollectible" => "Uncollectible",
        "void" => "Void",
        _ => Status
    };

    /// <summary>
    /// Matching is case-sensitive on Stripe's lowercase status values, so other casings fall to the
    /// muted default style.
    /// </summary>
    public string StatusCssClass => Status switch
    {
        "paid" => "bg-success-500/10 text-success-500",
        "open" => "bg-warning-500/10 text-warning-500",
        "draft" => "bg-info-500/10 text-info-500",
        "uncollectible" => "bg-error-500/10 text-error-500",
        "void" => "bg-surface-secondary text-text-muted",
        _ => "bg-surface-secondary text-text-muted"
    };
}

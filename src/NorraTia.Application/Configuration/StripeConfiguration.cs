namespace NorraTia.Application.Configuration;

/// <summary>
/// Stripe configuration settings
/// </summary>
public class StripeConfiguration
{
    /// <summary>
    /// Settings bind from the configuration section with this name.
    /// </summary>
    public const string SectionName = "Stripe";
    
    /// <summary>
    /// Stripe secret key (starts with sk_)
    /// </summary>
    public string SecretKey { get; set; } = string.Empty;
    
    /// <summary>
    /// Stripe publishable key (starts with pk_)
    /// </summary>
    public string PublishableKey { get; set; } = string.Empty;
    
    /// <summary>
    /// Stripe webhook secret (starts with whsec_)
    /// </summary>
    public string WebhookSecret { get; set; } = string.Empty;
    
    /// <summary>
    /// Default trial period in days
    /// </summary>
    public int TrialPeriodDays { get; set; } = 30;
    
    /// <summary>
    /// Product IDs for each tier
    /// </summary>
    public Dictionary<string, StripeProduct> Products { get; set; } = new();
    
    /// <summary>
    /// Billing portal configuration
    /// </summary>
    public StripeBillingPortal BillingPortal { get; set; } = new();
}

/// <summary>
/// Stripe product configuration
/// </summary>
public class StripeProduct
{
    /// <summary>
    /// Product ID in Stripe
    /// </summary>
    public string ProductId { get; set; } = string.Empty;
    
    /// <summary>
    /// Monthly price ID
    /// </summary>
    public string MonthlyPriceId { get; set; } = string.Empty;
    
    /// <summary>
    /// Yearly price ID
    /// </summary>
    public string YearlyPriceId { get; set; } = string.Empty;
    
    /// <summary>
    /// Product description
    /// </summary>
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Stripe billing portal configuration
/// </summary>
public class StripeBillingPortal
{
    /// <summary>
    /// Return URL after portal session
    /// </summary>
    public string ReturnUrl { get; set; } = string.Empty;
}

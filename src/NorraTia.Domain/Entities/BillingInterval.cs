namespace NorraTia.Domain.Entities;

/// <summary>
/// Billing interval of a subscription price.
/// </summary>
public enum BillingInterval
{
    None = 0,
    Monthly = 1,
    Annual = 2,
    Year = 3,
    Yearly = 4
}

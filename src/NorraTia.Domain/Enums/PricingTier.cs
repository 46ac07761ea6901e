namespace NorraTia.Domain.Enums;

/// <summary>
/// Licence pricing tier.
/// </summary>
public enum PricingTier
{

}

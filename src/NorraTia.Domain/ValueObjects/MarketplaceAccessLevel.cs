namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Marketplace access a plan grants.
/// </summary>
public enum MarketplaceAccessLevel
{
    None = 0,
    ReadOnly = 1,
    Full = 2
}

namespace NorraTia.Domain.Enums;

/// <summary>
/// Offer statuses for marketplace listing interactions.
/// </summary>
public enum OfferStatus
{
    /// <summary>
    /// Pending is 0, the default for an unset offer.
    /// </summary>
    Pending = 0,
    Accepted = 1,
    Rejected = 2,
    Countered = 3,
    Withdrawn = 4,
    Expired = 5
}

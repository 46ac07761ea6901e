namespace NorraTia.Domain.Entities;

/// <summary>
/// Status of an auction bid.
/// </summary>
public enum BidStatus
{
    Active = 0,
    Outbid = 1,
    Won = 2,
    Cancelled = 3,
    Retracted = 4
}

namespace NorraTia.Domain.Enums;

/// <summary>
/// Kind of moderation ban or restriction.
/// </summary>
public enum BanType
{
    Warning = 0,
    FeatureRestriction = 1,
    ContentRestriction = 2,
    CommunicationBan = 3,
    MarketplaceBan = 4,
    TemporarySuspension = 5,
    PermanentBan = 6,
    IpBan = 7,
    TemporaryBan = 8,
    MutedUser = 9
}

namespace NorraTia.Domain.Enums;

/// <summary>
/// Subscription tier. The values rise with the plan's level, since handlers gate features with
/// comparisons (<c>Tier &lt; Pro</c>, <c>Tier &gt;= Professional</c>, <c>Tier &lt; MediumFreight</c>): the
/// seeded ladder Starter, Hobbyist, Family, Pro, Club, Museum, Creator, Enterprise keeps its order,
/// and each other name sits beside the plan whose features or limits it shares.
/// </summary>
public enum SubscriptionTier
{
    Free = 0,
    Essential = 1,
    Starter = 2,
    Rookie = 3,
    Solo = 4,
    Basic = 5,
    Hobbyist = 6,
    Collector = 7,
    Family = 8,
    Conductor = 9,
    MediumFreight = 10,
    Professional = 11,
    Pro = 12,
    Engineer = 13,
    Hogger = 14,
    Hoghead = 15,
    Historian = 16,
    Club = 17,
    ClubPlus = 18,
    Club_250 = 19,
    ClubPro = 20,
    ClubEnterprise = 21,
    Club_Unlimited = 22,
    Museum = 23,
    MuseumPro = 24,
    MuseumEnterprise = 25,
    Dealer = 26,
    Creator = 27,
    Business = 28,
    Corporate = 29,
    Premium = 30,
    Unlimited = 31,
    Enterprise = 32
}

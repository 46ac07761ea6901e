namespace NorraTia.Domain.Enums;

/// <summary>
/// Subscription tier.
/// </summary>
public enum SubscriptionTier
{
    Starter = 0,
    Hobbyist = 1,
    Family = 2,
    Pro = 3,
    Club = 4,
    Museum = 5,
    Creator = 6,
    Enterprise = 7,
    Free = 8,
    Dealer = 9,
    Solo = 10,
    Professional = 11,
    Business = 12,
    Corporate = 13,
    Basic = 14,
    Unlimited = 15,
    Premium = 16,
    ClubPlus = 17,
    ClubPro = 18,
    ClubEnterprise = 19,
    MuseumPro = 20,
    MuseumEnterprise = 21,
    Club_250 = 22,
    Club_Unlimited = 23,
    MediumFreight = 24,
    Essential = 25,
    Collector = 26,
    Conductor = 27,
    Engineer = 28,
    Historian = 29,
    Hogger = 30,
    Hoghead = 31,
    Rookie = 32
}

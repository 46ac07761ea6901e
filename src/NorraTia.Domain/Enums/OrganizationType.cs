namespace NorraTia.Domain.Enums;

/// <summary>
/// Classifies the type of organization.
/// </summary>
public enum OrganizationType
{
    /// <summary>
    /// Default organization automatically created for each personal user account.
    /// </summary>
    Personal = 0,

    /// <summary>
    /// An individual member organization (e.g., royalty participant, independent artist).
    /// </summary>
    Individual = 1,

    /// <summary>
    /// A model railroad club.
    /// </summary>
    Club = 2,

    /// <summary>
    /// A railroad museum organization.
    /// </summary>
    Museum = 3,

    /// <summary>
    /// A hobby shop or model train retailer.
    /// </summary>
    Retailer = 4,

    /// <summary>
    /// Railroad family tree organization.
    /// </summary>
    Family = 5,

    /// <summary>
    /// Railroad corporation or commercial freight carrier category organization.
    /// </summary>
    Corporation = 6,

    /// <summary>
    /// Enterprise organization.
    /// </summary>
    Enterprise = 7,
    Business = 8,
    Owner = 9,

    /// <summary>
    /// System organization for administrative purposes.
    /// </summary>
    System = 99
}

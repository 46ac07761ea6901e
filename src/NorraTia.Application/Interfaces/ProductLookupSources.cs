/*
 * String constants that name each product lookup source, so every caller spells and cases a source
 * the same way.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Well-known identifiers of product lookup sources.
/// </summary>
public static class ProductLookupSources
{
    public const string Internal = "Internal";
    /// <summary>
    /// Some stored strings differ in casing from their member names (UpcItemDb, EBay), so compare
    /// against the constant and not nameof.
    /// </summary>
    public const string UpcItemDb = "UPCitemdb";
    public const string Walthers = "Walthers";
    public const string AliExpress = "AliExpress";
    public const string Alibaba = "Alibaba";
    public const string BingSearch = "BingSearch";
    public const string GoogleShopping = "GoogleShopping";
    public const string Amazon = "Amazon";
    public const string EBay = "eBay";
    public const string UserEntry = "UserEntry";
}

/*
 * Holds one retailer record with a name, website, online flag and country. It exposes the
 * retailer's availability rows through a read-only view over a private list.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Model;

/// <summary>
/// Model railroad hobby shop or retailer
/// </summary>
public class ModelRetailer : BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public string? WebsiteUrl { get; private set; }
    public bool IsOnline { get; private set; } = true;
    public string? Country { get; private set; }
    public string? Type { get; private set; }
    public string? DataStatus { get; private set; }
    public bool IsPelvaVanPartner { get; private set; }

    private readonly List<ModelProductAvailability> _availability = new();
    public IReadOnlyCollection<ModelProductAvailability> Availability => _availability.AsReadOnly();

    private ModelRetailer() { }

    /// <summary>
    /// isOnline defaults to true, matching the property initializer. Type, DataStatus and
    /// IsPelvaVanPartner are not set here, so they keep their default values.
    /// </summary>
    public static ModelRetailer Create(string name, string? websiteUrl = null, bool isOnline = true, string? country = null)
    {
        return new ModelRetailer
        {
            Name = name,
            WebsiteUrl = websiteUrl,
            IsOnline = isOnline,
            Country = country
        };
    }

    /// <summary>
    /// Each setter replaces its single field, and passing null clears it.
    /// </summary>
    public void SetWebsite(string? websiteUrl)
    {
        WebsiteUrl = websiteUrl;
    }

    public void SetCountry(string? country)
    {
        Country = country;
    }
}

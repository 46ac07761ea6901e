namespace NorraTia.Application.Services.ExternalArchives;

/// <summary>
/// Configuration options for External Archives Search.
/// </summary>
public class ExternalArchiveOptions
{
    /// <summary>
    /// Name of the configuration section these options bind from.
    /// </summary>
    public const string SectionName = "ExternalArchives";

    /// <summary>
    /// Europeana API configuration.
    /// </summary>
    public EuropeanaOptions Europeana { get; set; } = new();

    /// <summary>
    /// Library of Congress API configuration.
    /// </summary>
    public LocOptions LibraryOfCongress { get; set; } = new();

    /// <summary>
    /// Trove (National Library of Australia) API configuration.
    /// </summary>
    public TroveOptions Trove { get; set; } = new();

    /// <summary>
    /// Digital Public Library of America (DPLA) API configuration.
    /// </summary>
    public DplaOptions DPLA { get; set; } = new();

    /// <summary>
    /// Global toggle — if true, adapters only return items with permissive rights (CC, PD).
    /// Default true: we bias toward legally safe reuse.
    /// </summary>
    public bool DefaultToPermissiveLicenses { get; set; } = true;

    /// <summary>
    /// Global cache TTL in minutes.
    /// </summary>
    public int CacheDurationMinutes { get; set; } = 1440; // 24 hours
}

/// <summary>
/// Settings for the Europeana adapter. Requests need ApiKey, which is empty until configured.
/// </summary>
public class EuropeanaOptions
{
    public bool Enabled { get; set; } = true;
    public string ApiKey { get; set; } = string.Empty;
    /// <summary>
    /// Base URL of the Europeana record API; the adapter builds its request paths on top of it.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "https://api.europeana.eu/record/v2";
    public int RateLimitPerMinute { get; set; } = 60;

    /// <summary>
    /// Default Europeana query filter: narrows to items relevant to railway preservation.
    /// Uses DATA_PROVIDER facets.
    /// </summary>
    public string DefaultQueryFilter { get; set; } = "qf=DATA_PROVIDER:*railway* OR qf=DATA_PROVIDER:*railroad* OR qf=DATA_PROVIDER:*train*";
}

/// <summary>
/// Unlike the other sources, the Library of Congress options have no ApiKey, and the request limit
/// is lower at 30 per minute.
/// </summary>
public class LocOptions
{
    public bool Enabled { get; set; } = true;
    public string ApiBaseUrl { get; set; } = "https://www.loc.gov";
    public int RateLimitPerMinute { get; set; } = 30;
}

public class TroveOptions
{
    public bool Enabled { get; set; } = true;
    public string ApiKey { get; set; } = string.Empty;
    public string ApiBaseUrl { get; set; } = "https://api.trove.nla.gov.au/v3";
    public int RateLimitPerMinute { get; set; } = 60;
}

public class DplaOptions
{
    public bool Enabled { get; set; } = true;
    public string ApiKey { get; set; } = string.Empty;
    public string ApiBaseUrl { get; set; } = "https://api.dp.la/v2";
    public int RateLimitPerMinute { get; set; } = 60;
}

/*
 * Searches the data.gov CKAN catalog over HTTP and sorts the returned dataset records by keyword.
 * SearchDatasetsAsync builds a package_search URL, reads the JSON envelope and reduces it to a
 * CkanSearchResult. The two paging methods call it again and again in pages of up to 100 records.
 * They move the start offset by the number of records each page returned, and stop at the cap, at
 * an empty or failed page, at the server total, or at a short page. AnalyzeDatasets makes no
 * requests; it puts each record into overlapping topic lists and an organization map.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// CKAN-based searcher and extractor for data.gov datasets
/// Uses the CKAN API (https://catalog.data.gov/api/3/)
/// </summary>
public class CkanDataGovSearcher
{
    private readonly ILogger<CkanDataGovSearcher> _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Base address for package_search; the detail and organization calls write the same catalog
    /// host out in full.
    /// </summary>
    private const string CATALOG_API_BASE = "https://catalog.data.gov/api/3/action";
    private const string INVENTORY_API_BASE = "https://inventory.data.gov/api/3/action";

    public CkanDataGovSearcher(
        ILogger<CkanDataGovSearcher> logger,
        HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
        // Default headers apply to every request sent through this HttpClient instance, not just
        // the ones made here.
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 Dataset Discovery");
    }

    /// <summary>
    /// Search for rail-related datasets using CKAN API
    /// </summary>
    public async Task<CkanSearchResult> SearchDatasetsAsync(
        string query,
        int rows = 100,
        int start = 0,
        string? organization = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Searching data.gov for: {Query}", query);

        // For query "rail car", rows 100 and start 0, this gives
        // ...package_search?q=rail%20car&rows=100&start=0.
        var url = $"{CATALOG_API_BASE}/package_search?q={Uri.EscapeDataString(query)}&rows={rows}&start={start}";

        if (!string.IsNullOrEmpty(organization))
        {
            // The fq filter limits results to one organization; a null or empty name adds no
            // filter.
            url += $"&fq=organization:{Uri.EscapeDataString(organization)}";
        }

        var response = await _httpClient.GetAsync(url, cancellationToken);
        // A non-success HTTP status throws here instead of returning Success = false, so the
        // paging loops stop by exception rather than by break.
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<CkanApiResponse>(content, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        // A JSON body of null, success false or a missing result all give an empty page with
        // Success false and TotalCount 0.
        if (result?.Success != true || result.Result == null)
        {
            _logger.LogWarning("CKAN API returned unsuccessful response");
            return new CkanSearchResult { Success = false, Datasets = new List<CkanDataset>() };
        }

        // Results.Count is the size of this page, while Count is the server's total for the whole
        // query.
        _logger.LogInformation("Found {Count} datasets (of {Total} total)", 
            result.Result.Results.Count, result.Result.Count);

        return new CkanSearchResult
        {
            Success = true,
            TotalCount = result.Result.Count,
            Datasets = result.Result.Results
        };
    }

    /// <summary>
    /// Get all railroad datasets with pagination
    /// </summary>
    public async Task<CkanSearchResult> SearchRailroadDatasetsAsync(
        int maxResults = 500,
        CancellationToken cancellationToken = default)
    {
        var query = "railroad OR railway OR locomotive OR freight OR passenger OR rail OR train OR museum OR heritage";
        _logger.LogInformation("Searching for railroad datasets (max {Max} results)", maxResults);

        var allDatasets = new List<CkanDataset>();
        var batchSize = 100;
        var start = 0;

        while (start < maxResults)
        {
            // The last page asks only for what is left under the cap: with maxResults 250 the
            // requests are start 0/rows 100, start 100/rows 100, start 200/rows 50.
            var batch = await SearchDatasetsAsync(query, Math.Min(batchSize, maxResults - start), start, null, cancellationToken);
            
            if (!batch.Success || batch.Datasets.Count == 0)
                break;

            allDatasets.AddRange(batch.Datasets);
            // The offset moves by the number of records actually returned, not by batchSize, so a
            // short page does not skip records.
            start += batch.Datasets.Count;

            // A page shorter than 100 means the server has no more, so the loop stops without
            // sending another request.
            if (allDatasets.Count >= batch.TotalCount || batch.Datasets.Count < batchSize)
                break;

            // Short pause between pages; cancelling during the wait throws instead of returning
            // what was gathered so far.
            await Task.Delay(100, cancellationToken);
        }

        _logger.LogInformation("Retrieved {Count} railroad-related datasets", allDatasets.Count);

        // TotalCount here is the number gathered, not the server total. Success is true even when
        // the first page failed and the list is empty.
        return new CkanSearchResult
        {
            Success = true,
            TotalCount = allDatasets.Count,
            Datasets = allDatasets
        };
    }

    /// <summary>
    /// Get dataset details by ID
    /// </summary>
    public async Task<CkanDataset?> GetDatasetDetailsAsync(
        string datasetId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Fetching dataset details: {DatasetId}", datasetId);

        // Uses package_show for one record; an unsuccessful envelope gives null, while HTTP errors
        // throw.
        var url = $"https://catalog.data.gov/api/3/action/package_show?id={Uri.EscapeDataString(datasetId)}";

        var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<CkanApiPackageResponse>(content, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        if (result?.Success != true || result.Result == null)
        {
            _logger.LogWarning("Failed to retrieve dataset: {DatasetId}", datasetId);
            return null;
        }

        return result.Result;
    }

    /// <summary>
    /// List all organizations
    /// </summary>
    public async Task<List<CkanOrganization>> ListOrganizationsAsync(
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Listing all organizations");

        // all_fields=true asks CKAN for full organization objects instead of bare names.
        var url = $"https://catalog.data.gov/api/3/action/organization_list?all_fields=true";

        var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<CkanApiOrganizationResponse>(content, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        // Gives an empty list, never null, when the envelope reports failure.
        if (result?.Success != true || result.Result == null)
            return new List<CkanOrganization>();

        return result.Result;
    }

    /// <summary>
    /// Search datasets from specific organization (e.g., DOT, FRA)
    /// </summary>
    public async Task<CkanSearchResult> GetOrganizationDatasetsAsync(
        string organizationName,
        int maxResults = 1000,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Fetching datasets from organization: {Org}", organizationName);

        var allDatasets = new List<CkanDataset>();
        var batchSize = 100;
        var start = 0;

        while (start < maxResults)
        {
            // "*" matches every dataset, so the organization filter alone picks the records. The
            // paging works the same as in SearchRailroadDatasetsAsync.
            var batch = await SearchDatasetsAsync("*", Math.Min(batchSize, maxResults - start), start, organizationName, cancellationToken);
            
            if (!batch.Success || batch.Datasets.Count == 0)
                break;

            allDatasets.AddRange(batch.Datasets);
            start += batch.Datasets.Count;

            if (allDatasets.Count >= batch.TotalCount || batch.Datasets.Count < batchSize)
                break;

            await Task.Delay(100, cancellationToken);
        }

        return new CkanSearchResult
        {
            Success = true,
            TotalCount = allDatasets.Count,
            Datasets = allDatasets
        };
    }

    /// <summary>
    /// Analyze datasets and extract rail-related information
    /// </summary>
    public CkanAnalysisResult AnalyzeDatasets(List<CkanDataset> datasets)
    {
        var analysis = new CkanAnalysisResult();

        foreach (var dataset in datasets)
        {
            // Categorize by title/tags
            var title = dataset.Title?.ToLowerInvariant() ?? "";
            // Title, notes and tag names are lowercased and joined so the keyword checks below
            // ignore case; null fields count as empty text.
            var notes = dataset.Notes?.ToLowerInvariant() ?? "";
            var tags = string.Join(" ", dataset.Tags?.Select(t => t.Name) ?? Array.Empty<string>()).ToLowerInvariant();

            var fullText = $"{title} {notes} {tags}";

            // Classify
            if (fullText.Contains("locomotive") || fullText.Contains("engine"))
                analysis.LocomotiveDatasets.Add(dataset);

            // Each check stands alone, so a record can fall into several lists or none. Matching
            // is by substring: "Freight Locomotive Inventory" goes into the locomotive, freight
            // and equipment lists, and "engineering" matches "engine".
            if (fullText.Contains("freight") || fullText.Contains("cargo"))
                analysis.FreightDatasets.Add(dataset);

            if (fullText.Contains("passenger") || fullText.Contains("commuter"))
                analysis.PassengerDatasets.Add(dataset);

            if (fullText.Contains("museum") || fullText.Contains("heritage") || fullText.Contains("historic"))
                analysis.MuseumDatasets.Add(dataset);

            if (fullText.Contains("accident") || fullText.Contains("incident") || fullText.Contains("safety"))
                analysis.SafetyDatasets.Add(dataset);

            if (fullText.Contains("equipment") || fullText.Contains("rolling stock") || fullText.Contains("inventory"))
                analysis.EquipmentDatasets.Add(dataset);

            // Organization breakdown
            var org = dataset.Organization?.Name ?? "Unknown";
            // Records with no organization are grouped under "Unknown"; keys use the default
            // case-sensitive string comparison.
            if (!analysis.DatasetsByOrganization.ContainsKey(org))
                analysis.DatasetsByOrganization[org] = new List<CkanDataset>();
            analysis.DatasetsByOrganization[org].Add(dataset);

            // Resource extraction potential
            analysis.TotalResources += dataset.Resources?.Count ?? 0;
        }

        // TotalResources is the sum of resource counts over all records, with a null resource list
        // counting as zero.
        return analysis;
    }
}

public class CkanSearchResult
{
    public bool Success { get; set; }
    /// <summary>
    /// From SearchDatasetsAsync this is the server's total for the query; from the paging methods
    /// it is only the number of records collected.
    /// </summary>
    public int TotalCount { get; set; }
    public List<CkanDataset> Datasets { get; set; } = new();
}

/// <summary>
/// Filled by AnalyzeDatasets; the topic lists can share records, while each record appears in
/// exactly one organization list.
/// </summary>
public class CkanAnalysisResult
{
    public List<CkanDataset> LocomotiveDatasets { get; set; } = new();
    public List<CkanDataset> FreightDatasets { get; set; } = new();
    public List<CkanDataset> PassengerDatasets { get; set; } = new();
    public List<CkanDataset> MuseumDatasets { get; set; } = new();
    public List<CkanDataset> SafetyDatasets { get; set; } = new();
    public List<CkanDataset> EquipmentDatasets { get; set; } = new();
    public Dictionary<string, List<CkanDataset>> DatasetsByOrganization { get; set; } = new();
    public int TotalResources { get; set; }
}

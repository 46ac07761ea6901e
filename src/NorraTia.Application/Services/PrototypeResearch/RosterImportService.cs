/*
 * Scrapes locomotive roster tables from a per-railroad web page, turns each table row into one
 * PrototypeEquipment per road number, and stores the ones the repository does not already hold.
 * ImportFromDieselShopAsync fetches and loads the HTML, then ParseDieselShopRoster walks the table
 * rows and carries the current model across continuation rows. ExpandRoadNumbers turns a cell into
 * road numbers, and CreateLocomotive works out the build year and builder before filling the
 * entity. ImportAllClassIAsync runs that import for every mapped railroad in turn, and
 * GetRrpaPhotoUrlAsync separately scrapes a picture archive page for a thumbnail address.
 */
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// Imports locomotive roster data from TheDieselShop.us and RRPA.
/// </summary>
public class RosterImportService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<RosterImportService> _logger;
    private readonly IPrototypeEquipmentRepository _repository;

    // TheDieselShop.us URLs for each railroad (Class I)
    private static readonly Dictionary<string, string> DieselShopUrls = new()
    {
        ["BNSF"] = "https://www.thedieselshop.us/BNSF.HTML",
        ["UP"] = "https://www.thedieselshop.us/UP.HTML",
        ["CN"] = "https://www.thedieselshop.us/CN.HTML",
        ["CP"] = "https://www.thedieselshop.us/CP.HTML",
        ["KCS"] = "https://www.thedieselshop.us/KCS.HTML",
        ["CSX"] = "https://www.thedieselshop.us/Chessie.HTML",
        ["ATSF"] = "https://www.thedieselshop.us/ATSF.HTML",
        ["BN"] = "https://www.thedieselshop.us/BN.HTML",
        ["SP"] = "https://www.thedieselshop.us/SP.HTML",
        ["SLSF"] = "https://www.thedieselshop.us/Frisco.HTML",
        ["SOO"] = "https://www.thedieselshop.us/SooLine.HTML"
    };

    public RosterImportService(
        HttpClient httpClient,
        ILogger<RosterImportService> logger,
        IPrototypeEquipmentRepository repository)
    {
        // The header goes into DefaultRequestHeaders of the injected client itself, so every later
        // request through that instance carries it, including requests made by other holders of
        // the same client.
        _httpClient = httpClient;
        _logger = logger;
        _repository = repository;
        
        // Set user agent to be polite
        _httpClient.DefaultRequestHeaders.Add("User-Agent", 
            "NorraTia/1.0 (Railroad Research; contact@research.example)");
    }

    /// <summary>
    /// Imports roster data for a specific railroad from TheDieselShop.
    /// </summary>
    public async Task<int> ImportFromDieselShopAsync(string railroad, CancellationToken ct = default)
    {
        // Lookup uses the upper-cased name, so "bnsf" finds the entry, while an unknown name is
        // logged and returns 0 without any request; the caller's own casing, not the key, is what
        // parsing and logging receive.
        if (!DieselShopUrls.TryGetValue(railroad.ToUpperInvariant(), out var url))
        {
            _logger.LogWarning("Unknown railroad: {Railroad}", railroad);
            return 0;
        }

        _logger.LogInformation("Importing {Railroad} roster from TheDieselShop...", railroad);

        // Any failure, cancellation included, is caught below and returns 0, the same result as a
        // roster that holds nothing new.
        try
        {
            var html = await _httpClient.GetStringAsync(url, ct);
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            var locos = ParseDieselShopRoster(doc, railroad);
            _logger.LogInformation("Parsed {Count} locomotives from {Railroad}", locos.Count, railroad);

            var imported = 0;
            foreach (var loco in locos)
            {
                // A locomotive counts as new only when the repository has nothing with its
                // reporting mark and road number; existing entries are left as they are and not
                // counted.
                var existing = await _repository.FindByMarkAndNumberAsync(
                    loco.ReportingMark, loco.RoadNumber, ct);
                
                if (existing == null)
                {
                    await _repository.AddAsync(loco, ct);
                    imported++;
                    
                    // Saving every 100 additions limits how many pending entities pile up: with
                    // 250 new locomotives, saves run at 100 and 200, and the final call after the
                    // loop picks up the last 50.
                    if (imported % 100 == 0)
                    {
                        await _repository.SaveChangesAsync(ct);
                    }
                }
            }

            await _repository.SaveChangesAsync(ct);
            _logger.LogInformation("Imported {Count} new locomotives for {Railroad}", imported, railroad);
            return imported;
        }
        catch (Exception ex)
        {
            // Batches passed to SaveChangesAsync before the failure are not rolled back here, yet
            // the method still reports 0.
            _logger.LogError(ex, "Error importing {Railroad} roster", railroad);
            return 0;
        }
    }

    /// <summary>
    /// Walks every tr in document order and keeps currentModel across rows, so continuation rows
    /// inherit the model of the last model row, and rows that come before any model row are
    /// dropped.
    /// </summary>
    private List<PrototypeEquipment> ParseDieselShopRoster(HtmlDocument doc, string railroad)
    {
        var locos = new List<PrototypeEquipment>();
        
        // TheDieselShop uses tables with specific markup
        // Model headers are in the first column with rowspan
        // Road numbers are listed with build info
        
        var rows = doc.DocumentNode.SelectNodes("//tr");
        if (rows == null) return locos;

        string? currentModel = null;
        
        foreach (var row in rows)
        {
            var cells = row.SelectNodes("td|th");
            // A row with fewer than three td or th cells cannot fill either of the row layouts
            // below.
            if (cells == null || cells.Count < 3) continue;

            // Check if this row has a model name (first cell with rowspan)
            var firstCell = cells[0];
            // GetAttributeValue gives the default 0 when rowspan is missing or not a number, so
            // only a positive rowspan marks a model row.
            var hasRowspan = firstCell.GetAttributeValue("rowspan", 0) > 0;
            var firstText = firstCell.InnerText?.Trim() ?? "";
            
            // Skip header rows
            if (firstText.Contains("Model") || firstText.Contains("Road No") || 
                firstText.Contains("Revised") || firstText.Contains("Burlington") ||
                firstText.Contains("Union Pacific") || firstText.Contains("Canadian"))
            {
                // These checks are case-sensitive substring tests, and a row skipped here leaves
                // currentModel unchanged.
                continue;
            }

            string? roadNumbersText;
            string? buildDate;

            // A model row has the model in cell 0, road numbers in cell 1 and the build date in
            // cell 3; without rowspan, a row of five or more cells counts only if cell 0 starts
            // with a model prefix such as "SD70ACe".
            if (hasRowspan || (cells.Count >= 5 && IsLikelyModel(firstText)))
            {
                // This row starts a new model section
                currentModel = firstText;
                roadNumbersText = cells.Count > 1 ? cells[1].InnerText?.Trim() : null;
                // A model row with exactly three cells has no cell 3, so its build date is null
                // and the year stays unknown.
                buildDate = cells.Count > 3 ? cells[3].InnerText?.Trim() : null;
            }
            else if (cells.Count >= 3 && cells.Count <= 4)
            {
                // Continuation row - just road numbers
                roadNumbersText = cells[0].InnerText?.Trim();
                // Continuation rows sit one column to the left because the model cell spans down
                // from above: numbers are in cell 0 and the date is in cell 2.
                buildDate = cells.Count > 2 ? cells[2].InnerText?.Trim() : null;
            }
            else
            {
                // Rows of five or more cells with neither a rowspan nor a model prefix end up here
                // and leave currentModel unchanged.
                continue;
            }

            // Skip if we don't have a current model context
            if (string.IsNullOrWhiteSpace(currentModel)) continue;
            // An empty number cell yields no locomotives, and a number cell that starts with a
            // model prefix is treated as a header on the next check.
            if (string.IsNullOrWhiteSpace(roadNumbersText)) continue;

            // Skip rows that look like headers
            if (IsLikelyModel(roadNumbersText)) continue;

            // Parse road numbers (could be ranges like "5000-5999/7000-7099/8000(-8014)/9999")
            var roadNumbers = ExpandRoadNumbers(roadNumbersText);
            
            // Limit to first 100 per row to prevent unreasonable data
            foreach (var roadNum in roadNumbers.Take(100))
            {
                // No more than 100 numbers per row reach this point, so the cell "5000-5999"
                // yields 5000 through 5099 even though ExpandRoadNumbers returned 501 numbers.
                var loco = CreateLocomotive(railroad, roadNum, currentModel, buildDate);
                if (loco != null)
                {
                    locos.Add(loco);
                }
            }
        }

        return locos;
    }

    private static bool IsLikelyModel(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Matching is by case-insensitive prefix only, so "GP40-2" and "gp9" match, but "Rebuilt
        // SD40" does not.
        string[] modelPrefixes = ["GP", "SD", "SW", "MP", "ES", "ET", "AC", "C44", "C40", "B40", "DASH", "GE", "EMD", "Dash", "F40", "F45", "FP", "E8", "E9", "PA", "RS"];
        return modelPrefixes.Any(prefix => text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries three forms in order and returns at the first that applies: a leading range, then a
    /// comma list, then the first run of digits. Text after a leading range is ignored, so
    /// "5000-5999/7000-7099" gives only 5000–5999, and "8000(-8014)" fails the range pattern and
    /// falls through to the single number 8000.
    /// </summary>
    private List<string> ExpandRoadNumbers(string input)
    {
        var result = new List<string>();
        
        // Handle ranges like "5000-5999"
        var rangeMatch = System.Text.RegularExpressions.Regex.Match(input, @"^(\d+)\s*[-–]\s*(\d+)");
        if (rangeMatch.Success && 
            int.TryParse(rangeMatch.Groups[1].Value, out var start) &&
            int.TryParse(rangeMatch.Groups[2].Value, out var end))
        {
            // The loop stops at start + 500, so a range gives at most 501 numbers; when end is
            // below start, as in "5999-5000", the list comes back empty.
            for (int i = start; i <= end && i <= start + 500; i++) // Limit to prevent huge ranges
            {
                result.Add(i.ToString());
            }
            return result;
        }

        // Handle comma-separated like "2000, 2432"
        if (input.Contains(','))
        {
            // Each piece adds only its first run of digits, and pieces without digits are dropped,
            // so "2000, 2432A, n/a" gives 2000 and 2432.
            foreach (var part in input.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var numMatch = System.Text.RegularExpressions.Regex.Match(part.Trim(), @"\d+");
                if (numMatch.Success)
                {
                    result.Add(numMatch.Value);
                }
            }
            return result;
        }

        // Single number
        var singleMatch = System.Text.RegularExpressions.Regex.Match(input, @"(\d+)");
        // When the input has no digits the result stays empty and the row adds nothing.
        if (singleMatch.Success)
        {
            result.Add(singleMatch.Value);
        }

        return result;
    }

    private PrototypeEquipment? CreateLocomotive(string railroad, string roadNumber, string model, string? buildDate)
    {
        // Parse build year from date like "11/96" or "/66" or "2015"
        int? buildYear = null;
        if (!string.IsNullOrWhiteSpace(buildDate))
        {
            // A four-digit run anywhere in the text wins; otherwise a two-digit year must follow a
            // slash at the very end, so "11/96" and "/66" match, but "11/96 rebuilt" does not and
            // the year stays null.
            var yearMatch = System.Text.RegularExpressions.Regex.Match(buildDate, @"(\d{4})|/(\d{2})$");
            if (yearMatch.Success)
            {
                // Two-digit years above 50 go to the 1900s and the others to the 2000s: 96 gives
                // 1996 and 05 gives 2005.
                if (int.TryParse(yearMatch.Groups[1].Success ? yearMatch.Groups[1].Value : yearMatch.Groups[2].Value, out var year))
                {
                    // Convert 2-digit year to 4-digit
                    buildYear = year < 100 ? (year > 50 ? 1900 + year : 2000 + year) : year;
                }
            }
        }

        // Determine builder from model
        var builder = DetermineBuilder(model);

        // SetAarIdentification receives the railroad string and road number, and the import's
        // duplicate check later reads ReportingMark and RoadNumber back from this entity.
        var loco = PrototypeEquipment.Create(
            IdentificationSystem.Aar,
            "Diesel Locomotive");

        loco.SetAarIdentification(railroad, roadNumber);
        loco.SetEquipmentDetails(builder, model, buildYear);
        // This address depends only on the railroad, so every locomotive of one railroad gets the
        // same list page.
        loco.SetRrpaUrls($"https://www.rrpicturearchives.net/locoList.aspx?id={railroad}");

        return loco;
    }

    private string DetermineBuilder(string model)
    {
        // Checks run EMD first, then GE, then ALCO, and the first match wins; "GE" and "EMD" match
        // anywhere in the upper-cased text, so an "SD" model whose text also contains GE still
        // returns EMD. A model that matches none of them, such as "E8", returns "Unknown".
        var upper = model.ToUpperInvariant();
        
        // EMD models
        if (upper.StartsWith("SD") || upper.StartsWith("GP") || upper.StartsWith("SW") ||
            upper.StartsWith("MP") || upper.StartsWith("F4") || upper.Contains("EMD"))
            return "EMD";
        
        // GE models
        if (upper.StartsWith("DASH") || upper.StartsWith("AC") || upper.StartsWith("C44") ||
            upper.StartsWith("ES") || upper.StartsWith("ET") || upper.Contains("GE"))
            return "GE";
            
        // ALCO models
        if (upper.Contains("ALCO") || upper.StartsWith("RS") || upper.StartsWith("PA"))
            return "ALCO";
            
        return "Unknown";
    }

    /// <summary>
    /// Fetches RRPA photo URL for a specific locomotive.
    /// </summary>
    public async Task<string?> GetRrpaPhotoUrlAsync(string railroad, string roadNumber, CancellationToken ct = default)
    {
        try
        {
            // RRPA photo page URL pattern
            var photoPageUrl = $"https://www.rrpicturearchives.net/locoPicture.aspx?id={Uri.EscapeDataString(railroad)}&num={Uri.EscapeDataString(roadNumber)}";
            
            // Both railroad and road number were URI-escaped into the page's query string before
            // this fetch.
            var html = await _httpClient.GetStringAsync(photoPageUrl, ct);
            
            // Look for the S3 hosted photo URL
            var match = System.Text.RegularExpressions.Regex.Match(html, 
                @"(https?://s3\.amazonaws\.com/rrpa_photos/[^""]+/thumbnails/[^""]+)");
            
            // The first pattern finds an absolute thumbnail address anywhere in the page, and the
            // quote-free character classes stop the match at the attribute's closing quote.
            if (match.Success)
            {
                return match.Value;
            }

            // Alternative: Look for img src with rrpa photos
            match = System.Text.RegularExpressions.Regex.Match(html,
                @"src=""(/pictures/[^""]+/thumbnails/[^""]+)""");
                
            // The fallback finds a site-relative thumbnail path inside a src attribute and puts
            // the site origin in front to make it absolute.
            if (match.Success)
            {
                return $"https://www.rrpicturearchives.net{match.Groups[1].Value}";
            }

            return null;
        }
        catch (Exception ex)
        {
            // Failures, cancellation included, are logged only at debug level and return null, the
            // same as a page with no thumbnail.
            _logger.LogDebug(ex, "Could not fetch RRPA photo for {Railroad} {RoadNumber}", railroad, roadNumber);
            return null;
        }
    }

    /// <summary>
    /// Bulk import all Class I railroad rosters from TheDieselShop.
    /// </summary>
    public async Task<int> ImportAllClassIAsync(CancellationToken ct = default)
    {
        var total = 0;
        
        // Railroads run one at a time through ImportFromDieselShopAsync, so a railroad that fails
        // adds 0 and the remaining ones still run.
        foreach (var (railroad, _) in DieselShopUrls)
        {
            var count = await ImportFromDieselShopAsync(railroad, ct);
            // The two-second pause that follows runs after every railroad, the last one included,
            // so the eleven entries add 22 seconds; cancelling during a pause throws
            // OperationCanceledException, whereas cancelling inside an import only makes that
            // import return 0.
            total += count;
            
            // Be polite - wait between requests
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }

        return total;
    }
}

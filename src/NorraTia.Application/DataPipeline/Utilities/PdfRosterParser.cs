using System.Text;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;

namespace NorraTia.Application.DataPipeline.Utilities;

/// <summary>
/// One roster line as a museum's roster lists it.
/// </summary>
public sealed class RosterEntry
{
    public string? Railroad { get; init; }
    public string? Number { get; init; }
    public string? Name { get; init; }
    public string? Type { get; init; }
    public string? Builder { get; init; }
    public string? Date { get; init; }
    public string? Notes { get; init; }
}

/// <summary>
/// Text of a downloaded roster PDF, page by page in reading order.
/// </summary>
public sealed record PdfRosterParseResult(bool IsSuccess, int PageCount, string ExtractedText, string? ErrorMessage);

/// <summary>
/// Downloads a museum's roster PDF and extracts its text (PdfPig), for the regex or AI roster
/// parsers to read.
/// </summary>
public class PdfRosterParser
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PdfRosterParser> _logger;

    public PdfRosterParser(IHttpClientFactory httpClientFactory, ILogger<PdfRosterParser> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<PdfRosterParseResult> ParseRosterFromUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        try
        {
            var bytes = await _httpClientFactory.CreateClient().GetByteArrayAsync(url, cancellationToken);
            using var document = PdfDocument.Open(bytes);
            var text = new StringBuilder();
            foreach (var page in document.GetPages())
                text.AppendLine(page.Text);
            return new PdfRosterParseResult(true, document.NumberOfPages, text.ToString(), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UglyToad.PdfPig.Core.PdfDocumentFormatException)
        {
            _logger.LogWarning(ex, "Roster PDF {Url} could not be read", url);
            return new PdfRosterParseResult(false, 0, string.Empty, ex.Message);
        }
    }
}

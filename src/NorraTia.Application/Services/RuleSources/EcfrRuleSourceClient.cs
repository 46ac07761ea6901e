/*
 * Fetches one eCFR part from the renderer API for a given date. It returns the body together with
 * its size, SHA-256 hash, content type and a JSON metadata record. Requests are checked before any
 * network call. Failed HTTP statuses are logged and reported in the result instead of being
 * thrown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Services.RuleSources;

public sealed class EcfrRuleSourceClient : IEcfrRuleSourceClient
{
    public const string BaseUrl = "https://www.ecfr.gov";

    private readonly HttpClient _httpClient;
    private readonly ILogger<EcfrRuleSourceClient> _logger;

    public EcfrRuleSourceClient(HttpClient httpClient, ILogger<EcfrRuleSourceClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;

        // A base address set on the injected client wins. The public host is only a fallback.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = new Uri(BaseUrl);
        }

        // This changes the default headers of the injected HttpClient, replacing any User-Agent it
        // had with a single product token.
        _httpClient.DefaultRequestHeaders.UserAgent.Clear();
        _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("NorraTia", "1.0"));
    }

    public async Task<EcfrPartRawResponse> FetchPartAsync(EcfrPartRequest request, CancellationToken cancellationToken = default)
    {
        // Bad input throws before any request is sent or anything is logged.
        if (request.TitleNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request.TitleNumber), "Title number must be greater than zero");
        }

        if (string.IsNullOrWhiteSpace(request.PartNumber))
        {
            throw new ArgumentException("Part number is required", nameof(request.PartNumber));
        }

        var endpoint = BuildEndpoint(request);
        // The endpoint starts with "/", so it replaces any path on the base address and keeps only
        // the scheme and host.
        var sourceUrl = new Uri(_httpClient.BaseAddress!, endpoint).ToString();
        var retrievedAt = DateTime.UtcNow;

        _logger.LogInformation(
            "Fetching eCFR Title {TitleNumber} Part {PartNumber} effective {EffectiveDate}",
            request.TitleNumber,
            request.PartNumber,
            request.EffectiveDate);

        // GetAsync does not throw on error statuses. Transport failures and cancellation still
        // propagate to the caller.
        using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        // The size is the UTF-8 length of the decoded string, which can differ from the bytes
        // actually received.
        var bytes = Encoding.UTF8.GetByteCount(content);
        var contentHash = string.IsNullOrEmpty(content) ? null : ComputeSha256(content);
        var contentType = response.Content.Headers.ContentType?.ToString();

        // System.Text.Json writes the HttpStatusCode enum as its number by default, so the
        // metadata holds, for example, 404.
        var metadata = JsonSerializer.Serialize(new
        {
            titleNumber = request.TitleNumber,
            partNumber = request.PartNumber,
            effectiveDate = request.EffectiveDate.ToString("yyyy-MM-dd"),
            sourceUrl,
            endpoint,
            contentType,
            responseBytes = bytes,
            httpStatusCode = response.StatusCode,
            retrievedAt
        });

        // A failure is only logged here. The caller must check Success.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "eCFR request failed with HTTP {StatusCode} for {SourceUrl}",
                (int)response.StatusCode,
                sourceUrl);
        }

        return new EcfrPartRawResponse
        {
            Success = response.IsSuccessStatusCode,
            SourceUrl = sourceUrl,
            ApiEndpoint = endpoint,
            RetrievedAt = retrievedAt,
            HttpStatusCode = (int)response.StatusCode,
            Content = content,
            ResponseBytes = bytes,
            ContentHash = contentHash,
            ContentType = contentType,
            ErrorMessage = response.IsSuccessStatusCode ? null : $"eCFR returned HTTP {(int)response.StatusCode}",
            RawResponseMetadataJson = metadata
        };
    }

    public static string BuildEndpoint(EcfrPartRequest request)
    {
        var effectiveDate = request.EffectiveDate.ToString("yyyy-MM-dd");
        // The part is trimmed and escaped. Title 49, part "217" gives
        // "/api/renderer/v1/content/enhanced/{yyyy-MM-dd}/title-49?part=217".
        var part = Uri.EscapeDataString(request.PartNumber.Trim());
        return $"/api/renderer/v1/content/enhanced/{effectiveDate}/title-{request.TitleNumber}?part={part}";
    }

    public static string ComputeSha256(string value)
    {
        // The result is 64 lowercase hex characters. This matches the hash format that
        // RulebookNaming.MakeVersion takes its first 8 characters from.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

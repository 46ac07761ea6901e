/*
 * Records the outcome of one eCFR fetch. Non-success HTTP responses are returned here with Success
 * false and an ErrorMessage, rather than thrown as exceptions.
 */
namespace NorraTia.Application.Services.RuleSources;

public sealed class EcfrPartRawResponse
{
    public bool Success { get; set; }
    public string SourceUrl { get; set; } = string.Empty;
    public string ApiEndpoint { get; set; } = string.Empty;
    public DateTime RetrievedAt { get; set; }
    public int? HttpStatusCode { get; set; }
    public string Content { get; set; } = string.Empty;
    public long ResponseBytes { get; set; }
    /// <summary>
    /// This is null when the body is empty.
    /// </summary>
    public string? ContentHash { get; set; }
    public string? ContentType { get; set; }
    public string? ErrorMessage { get; set; }
    public string RawResponseMetadataJson { get; set; } = string.Empty;
}

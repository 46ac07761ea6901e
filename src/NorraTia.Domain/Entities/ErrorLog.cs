/*
 * Holds one logged error or message with its request context, user and organisation, client
 * details, trace and span IDs, duration, and resolution fields. Timestamp and Level default to the
 * current UTC time and "Error" when the object is constructed. Id stays Guid.Empty unless it is
 * set.
 */
namespace NorraTia.Domain.Entities;

public class ErrorLog
{
    public Guid Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Level { get; set; } = "Error";
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Exception { get; set; }
    public string? StackTrace { get; set; }
    public string? RequestPath { get; set; }
    public string? RequestMethod { get; set; }
    public int? StatusCode { get; set; }
    public Guid? UserId { get; set; }
    public Guid? OrganizationId { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? TraceId { get; set; }
    public string? SpanId { get; set; }
    public int? DurationMs { get; set; }
    public string? AdditionalData { get; set; } // JSON serialized
    public bool IsResolved { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public Guid? ResolvedBy { get; set; }
    public string? ResolutionNotes { get; set; }
}

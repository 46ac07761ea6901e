namespace NorraTia.Application.Services;

/// <summary>
/// One log line as the error tracking and Application Insights queries return it.
/// </summary>
public class LogEntry
{
    public string Id { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string Severity { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Source { get; set; }
    public string? Exception { get; set; }
    public string? TraceId { get; set; }
    public string? SpanId { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = new();
}

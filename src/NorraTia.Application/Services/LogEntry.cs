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

/// <summary>
/// Filter of the admin log view: a time window (default the last 7 days), a severity ("all" or
/// empty for any), a search term and the most entries per source.
/// </summary>
public class LogFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Severity { get; set; }
    public string? SearchTerm { get; set; }
    public int Limit { get; set; } = 100;
}

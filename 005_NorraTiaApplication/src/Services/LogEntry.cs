namespace NorraTia.Application.Services;

/// <summary>
/// One line of the admin log view, gathered from error logs, security events and login audits.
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

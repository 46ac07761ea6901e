namespace NorraTia.Application.Services;

/// <summary>
/// Request timings over a period, in milliseconds.
/// </summary>
public class PerformanceStats
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int TotalRequests { get; set; }
    public double AverageResponseTime { get; set; }
    public long MedianResponseTime { get; set; }
    public long P95ResponseTime { get; set; }
    public long P99ResponseTime { get; set; }
    public long MinResponseTime { get; set; }
    public long MaxResponseTime { get; set; }
    public Dictionary<int, int> StatusCodeDistribution { get; set; } = new();
    public Dictionary<string, int> MethodDistribution { get; set; } = new();
}

/// <summary>
/// One endpoint's request count, timings (milliseconds) and error rate (percent).
/// </summary>
public class EndpointPerformance
{
    public string Path { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public long RequestCount { get; set; }
    public double AverageResponseTime { get; set; }
    public long MaxResponseTime { get; set; }
    public double ErrorRate { get; set; }
}

using NorraTia.Domain.Enums;

namespace NorraTia.Application.DataPipeline.Interfaces;

/// <summary>
/// Context describing a batch of data for routing to sinks
/// </summary>
public class RoutingContext
{
    public DataSourceType SourceType { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public DataCategory Category { get; set; }
    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless it is set.
    /// </summary>
    public DateTime IngestedAt { get; set; }
    public Guid BatchId { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
    /// <summary>
    /// The rules applied while routing are added to this list. It starts empty rather than null.
    /// </summary>
    public List<string> AppliedRules { get; set; } = new();
}

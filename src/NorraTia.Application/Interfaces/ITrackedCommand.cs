namespace NorraTia.Application.Interfaces;

/// <summary>
/// Implemented by mediator commands that warrant usage tracking. The
/// <c>UsageTrackingBehavior</c> looks up this marker to attribute a latency +
/// success event to a stable code instead of the CLR type name (so analytics
/// pipelines can group renamed command classes without losing history).
/// </summary>
public interface ITrackedCommand
{
    /// <summary>
    /// Stable wire-style code, e.g. "layout.simulation.start". Lower-cased and
    /// dot-separated by convention. Should not include the CLR namespace.
    /// </summary>
    string OperationCode { get; }
}

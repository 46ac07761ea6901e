namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Identifies a block that sits unprotected on a layout: it has a protectable insetting
/// boundary but neither of its two boundaries carries a signal. There is no explicit "needs a
/// signal" marker anywhere in the model - this is inferred by <see cref="ISignallingService"/>
/// from structure alone. The suggested signal system is a recommendation for the UI to seed the
/// add-signal flow, never something this service inserts on its own.
/// </summary>
public record SignalGap(
    Guid UnprotectedBlockId,
    string BlockName,
    string RecommendedAction,
    string SuggestedSignalSystem);

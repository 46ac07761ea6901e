/*
 * Declares signal mast logic operations, each async and wrapped in a Result. It gives the aspect
 * name for one mast on a layout and a map from mast id to aspect for a whole layout. It also
 * discovers rules automatically and returns a count, and lists one mast's rules as summaries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;

namespace NorraTia.Application.Interfaces;

public interface ISignalMastLogicService
{
    Task<Result<string>> CalculateAspectAsync(Guid signalMastId, Guid layoutId, CancellationToken ct = default);
    Task<Result<Dictionary<Guid, string>>> EvaluateAllSignalsAsync(Guid layoutId, CancellationToken ct = default);
    Task<Result<int>> AutoDiscoverRulesAsync(Guid layoutId, CancellationToken ct = default);
    Task<Result<List<SignalLogicRuleSummary>>> GetRulesForSignalAsync(Guid signalMastId, CancellationToken ct = default);
}

/// <summary>
/// A signal logic rule of a mast as listed, in priority order.
/// </summary>
public class SignalLogicRuleSummary
{
    public Guid Id { get; set; }
    public Guid SignalMastId { get; set; }
    public Guid? WatchedTurnoutId { get; set; }
    /// <summary>
    /// A rule may name a watched turnout, a watched block and a destination signal, and each of
    /// these may be null.
    /// </summary>
    public Guid? WatchedBlockId { get; set; }
    public Guid? DestinationSignalId { get; set; }
    public bool IsAutoDiscovered { get; set; }
    public bool IsEnabled { get; set; }
    public int Priority { get; set; }
}

using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Evaluates <see cref="TimetableEntry"/> rows against current session clock
/// and live layout state.
/// </summary>
public interface ITimetableEvaluator
{
    /// <summary>
    /// Evaluated against the session clock, not wall time; currentOpsTime is the elapsed time of
    /// the operations session.
    /// </summary>
    IReadOnlyList<TimetableAlertDto> Evaluate(
        IReadOnlyList<TimetableEntry> entries,
        TimeSpan currentOpsTime,
        LayoutState state);
}

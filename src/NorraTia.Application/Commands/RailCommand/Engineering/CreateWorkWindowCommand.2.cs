/*
 * Carries the input for scheduling a work window on a layout: the window type, the planned start
 * and end, and optional edge, gang and requesting-user ids, answered with a work window summary
 * wrapped in a Result.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Engineering;

/// <summary>
/// Schedules a new work window against a layout.
/// </summary>
public record CreateWorkWindowCommand : ICommand<Result<WorkWindowActionResult>>
{
    public Guid LayoutId { get; init; }
    public WorkWindowType WindowType { get; init; }
    public DateTime PlannedStart { get; init; }
    public DateTime PlannedEnd { get; init; }
    public Guid? EdgeId { get; init; }
    public Guid? GangId { get; init; }
    public Guid? RequestedByUserId { get; init; }
}

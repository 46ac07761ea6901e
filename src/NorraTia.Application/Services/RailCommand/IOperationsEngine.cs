using NorraTia.Domain.RailCommand.Commands;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Executes operations commands against a layout's running state.
/// </summary>
public interface IOperationsEngine
{
    /// <summary>Dispatch one command.</summary>
    Task<NorraTia.Domain.RailCommand.Commands.CommandResult> ExecuteAsync(
        NorraTia.Domain.RailCommand.Commands.OperationsCommand command,
        CancellationToken cancellationToken = default);

    /// <summary>Read-only projection of the running state.</summary>
    NorraTia.Domain.RailCommand.State.LayoutState CurrentState { get; }

    /// <summary>One-time bootstrap for a layout.</summary>
    Task InitializeAsync(
        Guid layoutId,
        Guid sessionId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>Raised with the events a command produced.</summary>
    event EventHandler<OperationsEventsArgs>? EventsProduced;
}

using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The events one executed command produced, raised by <see cref="IOperationsEngine.EventsProduced"/>.
/// </summary>
public sealed class OperationsEventsArgs(IReadOnlyList<OperationsEvent> events) : EventArgs
{
    public IReadOnlyList<OperationsEvent> Events { get; } = events;
}

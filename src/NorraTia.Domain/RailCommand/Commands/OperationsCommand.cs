/*
 * Base for operator commands: each instance gets a fresh id and a UTC creation time, and turns
 * itself into events against a LayoutState.
 */
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Domain.RailCommand.Commands;

public abstract class OperationsCommand
{
    public Guid CommandId { get; } = Guid.NewGuid();
    public DateTime CreatedAtUtc { get; } = DateTime.UtcNow;
    public abstract IReadOnlyList<OperationsEvent> ToEvents(LayoutState state);
}

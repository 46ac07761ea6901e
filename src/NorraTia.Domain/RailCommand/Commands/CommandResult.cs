/*
 * Carries the outcome of handling a command: either a success with the events it produced, or a
 * denial with a reason.
 */
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Domain.RailCommand.Commands;

public sealed class CommandResult
{
    public bool IsSuccess { get; }
    public IReadOnlyList<OperationsEvent> Events { get; }
    public string? DenialReason { get; }

    private CommandResult(bool isSuccess, IReadOnlyList<OperationsEvent> events, string? denialReason)
    {
        IsSuccess = isSuccess;
        Events = events;
        DenialReason = denialReason;
    }

    public static CommandResult Success(IReadOnlyList<OperationsEvent> events) =>
        new(true, events, null);

    /// <summary>
    /// A denial always has an empty event list, so callers can read Events without a null check.
    /// </summary>
    public static CommandResult Denied(string reason) =>
        new(false, [], reason);
}

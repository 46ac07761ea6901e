/*
 * Defines the request and outcome shapes for binding a protocol address on a layout's hardware
 * connection to a target element of a given kind.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public sealed class CreateHardwareBindingResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Nullable so that a failed result can carry only an error message.
    /// </summary>
    public Guid? BindingId { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class CreateHardwareBindingCommand : ICommand<CreateHardwareBindingResult>
{
    public required Guid LayoutId { get; init; }
    public required Guid ConnectionId { get; init; }
    public required int ProtocolAddress { get; init; }
    public required HardwareBindingTarget TargetType { get; init; }
    public required Guid TargetElementId { get; init; }
    public string? Description { get; init; }
}

using System;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Command to clear bad order status from a car
/// </summary>
public record ClearBadOrderCommand() : ICommand<Result<CarForwardingResult>>
{
    /// <summary>
    /// Left unset this is Guid.Empty, which the handler rejects.
    /// </summary>
    public Guid CarCardId { get; init; }
}

using System;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Command to mark a car as bad order
/// </summary>
public record MarkCarBadOrderCommand() : ICommand<Result<CarForwardingResult>>
{
    public Guid CarCardId { get; init; }
    /// <summary>
    /// Optional; nothing in this file requires a reason when marking a car bad order.
    /// </summary>
    public string? Reason { get; init; }
}

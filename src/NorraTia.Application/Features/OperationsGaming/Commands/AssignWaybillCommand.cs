using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Command to manually assign a waybill to a car.
/// </summary>
public record AssignWaybillCommand : ICommand<Result<CarForwardingResult>>
{
    /// <summary>
    /// Gets the car card ID.
    /// </summary>
    public Guid CarCardId { get; init; }

    /// <summary>
    /// Gets the waybill ID to assign.
    /// </summary>
    public Guid WaybillId { get; init; }
}

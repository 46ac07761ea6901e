using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to add a car from a car card to an active train
/// </summary>
public class AddCarToTrainCommand : ICommand<AddCarToTrainCommandResult>
{
    public Guid TrainId { get; set; }
    public Guid CarCardId { get; set; }
    public int? Position { get; set; } // If null, adds to end of train
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Outcome of adding a car to a train; ErrorMessage carries the reason when Success is false.
/// </summary>
public class AddCarToTrainCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int Position { get; set; }
    public int TotalCars { get; set; }
}

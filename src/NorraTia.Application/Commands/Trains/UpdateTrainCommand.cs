/*
 * Defines the input and result shapes for updating a train. Apart from Id, every input property is
 * nullable. No handler for the command is defined here.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Trains;

/// <summary>
/// Command to update an existing train.
/// </summary>
public class UpdateTrainCommand : ICommand<UpdateTrainResult>
{
    /// <summary>
    /// Identifies the train to update. It is the only input that is not nullable.
    /// </summary>
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? TrainType { get; set; }
    public int? DccAddress { get; set; }
    public DccSystem? DccSystem { get; set; }
    public Guid? CurrentBlockId { get; set; }
    public int? CurrentSpeed { get; set; }
    public TrainDirection? Direction { get; set; }
    public OperationMode? OperationMode { get; set; }
    public Guid? CurrentScheduleId { get; set; }
    public decimal? Length { get; set; }
    public int? MaxSpeed { get; set; }
    public decimal? BrakeCompensation { get; set; }
}

/// <summary>
/// Result of the update train operation.
/// </summary>
public class UpdateTrainResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Carries the train's Id alongside the success flag.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Holds the reason when Success is false.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

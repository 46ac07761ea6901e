using NorraTia.Application.Services.MovementResolution;
using NorraTia.Application.Services.Procedures;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Execute a headless switch-operation for a locomotive from an operator intent hint,
/// producing a movement intent resolution result.
/// </summary>
public sealed record ExecuteSwitchOperationCommand(
    Guid OrganizationId,
    Guid LocomotiveId,
    OperatorIntentHint Hint,
    ProcedureExecutionMode Mode = ProcedureExecutionMode.Arcade) : ICommand<MovementIntentResolutionResult>;

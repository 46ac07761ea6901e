using System;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Command to complete a move on a switchlist
/// </summary>
public record CompleteSwitchlistMoveCommand() : ICommand<Result<SwitchlistGenerationResult>>
{
    /// <summary>
    /// Both IDs default to Guid.Empty when not set, and the handler rejects either.
    /// </summary>
    public Guid SwitchlistId { get; init; }
    public Guid MoveId { get; init; }
}

using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Commands;

/// <summary>
/// Command to update an existing suspension.
/// Can be used to end early, extend, or modify suspension details.
/// </summary>
public record UpdateSuspensionCommand : ICommand<Result<bool>>
{
    /// <summary>
    /// ID of the suspension to update.
    /// </summary>
    public Guid SuspensionId { get; init; }

    /// <summary>
    /// Action to perform on the suspension.
    /// </summary>
    public UpdateAction Action { get; init; }

    /// <summary>
    /// New reason (for modification actions).
    /// </summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Hours to extend the suspension by (positive value).
    /// </summary>
    public int? ExtendHours { get; init; }

    /// <summary>
    /// Hours to reduce/shorten the suspension by (positive value).
    /// </summary>
    public int? ReduceHours { get; init; }

    /// <summary>
    /// End needs no hours; Extend and Reduce each need a positive hour count in their own field.
    /// The field for the other action is ignored, and the handler rejects any value outside these
    /// three.
    /// </summary>
    public enum UpdateAction
    {
        /// <summary>End the suspension immediately.</summary>
        End,

        /// <summary>Extend the suspension by a number of hours.</summary>
        Extend,

        /// <summary>Reduce/shorten the suspension by a number of hours.</summary>
        Reduce
    }
}

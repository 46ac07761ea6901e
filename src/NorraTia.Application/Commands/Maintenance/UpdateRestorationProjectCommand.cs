using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to update an existing restoration project
/// </summary>
public class UpdateRestorationProjectCommand : ICommand<Result<RestorationProjectDto>>
{
    /// <summary>
    /// Restoration project ID
    /// </summary>
    public Guid ProjectId { get; init; }

    /// <summary>
    /// Project name
    /// </summary>
    public string ProjectName { get; init; } = string.Empty;

    /// <summary>
    /// Project description
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Scope of work
    /// </summary>
    public string ScopeOfWork { get; init; } = string.Empty;

    /// <summary>
    /// Start date
    /// </summary>
    public DateTime StartDate { get; init; }

    /// <summary>
    /// Estimated completion date
    /// </summary>
    public DateTime? EstimatedCompletionDate { get; init; }

    /// <summary>
    /// Estimated total cost
    /// </summary>
    public decimal EstimatedCost { get; init; }

    /// <summary>
    /// Actual cost spent
    /// </summary>
    public decimal ActualCost { get; init; }

    /// <summary>
    /// Total donations received USD
    /// </summary>
    public decimal DonationsReceived { get; init; }

    /// <summary>
    /// Total grants received USD
    /// </summary>
    public decimal GrantsReceived { get; init; }

    /// <summary>
    /// Progress notes
    /// </summary>
    public string? ProgressNotes { get; init; }
}

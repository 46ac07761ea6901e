/*
 * Carries the identifiers for completing an operating session and the summary counts reported
 * back: trains terminated, cars processed, switchlists and moves completed, and points earned.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class CompleteOperatingSessionCommand : ICommand<CompleteOperatingSessionResult>
{
    public Guid SessionId { get; set; }
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class CompleteOperatingSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int TrainsTerminated { get; set; }
    public int TotalCarsProcessed { get; set; }
    public int SwitchlistsCompleted { get; set; }
    public int TotalMovesCompleted { get; set; }
    public int TotalPointsEarned { get; set; }
    /// <summary>
    /// Nullable, so a result can leave the session length unset.
    /// </summary>
    public int? SessionDurationMinutes { get; set; }
}

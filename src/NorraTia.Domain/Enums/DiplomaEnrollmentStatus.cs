namespace NorraTia.Domain.Enums;

/// <summary>
/// Lifecycle states of a <see cref="Entities.Education.DegreeEnrollment"/>.
/// </summary>
public enum DiplomaEnrollmentStatus
{
    /// <summary>Active enrollment in an ongoing diploma track.</summary>
    Enrolled = 0,

    /// <summary>Temporary break — progress is paused but enrollment retained.</summary>
    OnLeave = 1,

    /// <summary>The diploma was completed.</summary>
    Graduated = 2,

    /// <summary>The member voluntarily ended an enrollment.</summary>
    Withdrawn = 3,

    /// <summary>The member was dismissed from the enrollment.</summary>
    Dismissed = 4
}

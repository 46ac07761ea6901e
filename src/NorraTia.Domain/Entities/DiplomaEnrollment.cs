/*
 * Tracks one user's progress through a diploma program inside an organization: enrollment status,
 * credit-weighted GPA, earned credit hours, capstone progress and the diploma number issued on
 * graduation. Enroll builds the row, and RecordCourseCompletion, the capstone methods, Graduate
 * and Withdraw then change it in place and stamp UpdatedAt.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class DiplomaEnrollment : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; private set; }
    public Guid DiplomaProgramId { get; private set; }
    public virtual DiplomaProgram DiplomaProgram { get; private set; } = null!;
    public DiplomaEnrollmentStatus Status { get; private set; }
    public DateTime EnrolledAt { get; private set; }
    public DateTime? ExpectedGraduationDate { get; private set; }
    public DateTime? GraduatedAt { get; private set; }
    public decimal CurrentGpa { get; private set; }
    public int CreditHoursCompleted { get; private set; }
    public CapstoneStatus CapstoneStatus { get; private set; }
    public string? CapstoneTitle { get; private set; }
    public string? DiplomaNumber { get; private set; }
    public virtual ICollection<CourseCompletion> CourseCompletions { get; private set; } = new List<CourseCompletion>();

    private DiplomaEnrollment() { }

    public static DiplomaEnrollment Enroll(Guid organizationId, Guid userId, Guid diplomaProgramId, int programMonths)
    {
        // Expected graduation is programMonths after the current UTC time, and GPA and credit
        // hours start at zero.
        return new DiplomaEnrollment
        {
            OrganizationId = organizationId,
            UserId = userId,
            DiplomaProgramId = diplomaProgramId,
            Status = DiplomaEnrollmentStatus.Enrolled,
            EnrolledAt = DateTime.UtcNow,
            ExpectedGraduationDate = DateTime.UtcNow.AddMonths(programMonths),
            CurrentGpa = 0,
            CreditHoursCompleted = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void RecordCourseCompletion(int creditHours, decimal grade)
    {
        // Hours are added first because the next line gets the previous total back by subtracting
        // creditHours out again.
        CreditHoursCompleted += creditHours;
        // Example: a GPA of 3.0 over 6 hours, then 3 hours at 4.0, gives 9 hours and 3.0*6 + 4.0*3
        // = 30 points, so the new GPA is 30/9 ≈ 3.33.
        var totalPoints = CurrentGpa * (CreditHoursCompleted - creditHours) + grade * creditHours;
        // Avoids dividing by zero while the running total is still 0, for example when the first
        // course recorded carries zero credit hours.
        CurrentGpa = CreditHoursCompleted > 0 ? totalPoints / CreditHoursCompleted : 0;
        UpdatedAt = DateTime.UtcNow;
    }

    public void StartCapstone(string title)
    {
        CapstoneStatus = CapstoneStatus.InProgress;
        CapstoneTitle = title;
        UpdatedAt = DateTime.UtcNow;
    }

    public void CompleteCapstone()
    {
        CapstoneStatus = CapstoneStatus.Completed;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Graduate(string diplomaNumber)
    {
        if (string.IsNullOrWhiteSpace(diplomaNumber))
            throw new ArgumentException("Diploma number is required", nameof(diplomaNumber));
        Status = DiplomaEnrollmentStatus.Graduated;
        GraduatedAt = DateTime.UtcNow;
        DiplomaNumber = diplomaNumber;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Withdraw()
    {
        Status = DiplomaEnrollmentStatus.Withdrawn;
        UpdatedAt = DateTime.UtcNow;
    }
}

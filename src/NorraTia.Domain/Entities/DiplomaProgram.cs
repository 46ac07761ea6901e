/*
 * Models a diploma program and the courses inside it. Create validates code and name and stores
 * the code in upper case. Setters then replace requirement, capstone, multiplier and display
 * settings, each stamping UpdatedAt. DiplomaCourse rows point back to a program through
 * DiplomaProgramId and may each be linked to a CertificationModule that must be passed.
 * Requirement values are stored as given; nothing here checks them against enrollments or courses.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Defines a diploma/degree program that mentors can study.
/// Programs consist of multiple certification courses and a final diploma exam.
/// </summary>
public class DiplomaProgram : BaseEntity
{

    /// <summary>
    /// Always upper case once set through Create, so "dd-cs" is stored as "DD-CS".
    /// </summary>
    public string Code { get; private set; } = string.Empty; // e.g., "DD-CS", "CD-PE", "BD-AO"
    public string Name { get; private set; } = string.Empty; // e.g., "Diesel Digital", "Control Systems"
    public string Description { get; private set; } = string.Empty;
    public string School { get; private set; } = string.Empty; // e.g., "Diploma in Diesel Digital"
    /// <summary>
    /// This default is replaced by Create, which always assigns the degreeLevel argument.
    /// </summary>
    public Domain.Enums.DegreeLevel DegreeLevel { get; private set; } = Domain.Enums.DegreeLevel.Bachelor;

    // Requirements
    public int MinimumCertificationsRequired { get; private set; } = 2; // Passing required certs
    /// <summary>
    /// These requirement defaults apply until SetAdmissionRequirements overwrites all of them at
    /// once. No range checks are made.
    /// </summary>
    public int MinimumHoursRequired { get; private set; } = 100; // Total hours across all courses
    public decimal MinimumSuccessRate { get; private set; } = 85; // Overall GPA-style minimum
    /// <summary>
    /// Taken unchecked from Create; zero or negative values are accepted.
    /// </summary>
    public int EstimatedMonths { get; private set; } // Estimated completion time

    // Structure (JSON array of required certification IDs)
    public string? RequiredCertificationsJson { get; private set; } // JSON array
    /// <summary>
    /// Set once from Create and not derived from the CreditHours of Courses, so the two can
    /// disagree.
    /// </summary>
    public int TotalCreditHours { get; private set; }

    // Capstone
    public bool RequiresCapstone { get; private set; } = true;
    public string? CapstoneDescription { get; private set; }

    // Career Progression
    public decimal CompletionMultiplier { get; private set; } = 2.5m; // XP multiplier for progression

    // Display
    public int DisplayOrder { get; private set; }
    public string? IconClass { get; private set; }
    /// <summary>
    /// New programs start active; only SetActive changes this.
    /// </summary>
    public bool IsActive { get; private set; } = true;

    // Navigation
    public virtual ICollection<DiplomaCourse> Courses { get; private set; } = [];
    /// <summary>
    /// Both collections start empty with private setters, so callers add to them rather than
    /// replace them.
    /// </summary>
    public virtual ICollection<DiplomaEnrollment> Enrollments { get; private set; } = [];

    /// <summary>
    /// Outside the class, instances come from Create so that code and name are validated.
    /// </summary>
    private DiplomaProgram() { }

    public static DiplomaProgram Create(
        string code,
        string name,
        string description,
        string school,
        Domain.Enums.DegreeLevel degreeLevel,
        int estimatedMonths,
        int totalCreditHours)
    {
        // Description and school are not validated.
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Code is required", nameof(code));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        // Only the code is normalized; name, description and school are stored exactly as passed.
        return new DiplomaProgram
        {
            Code = code.ToUpperInvariant(),
            Name = name,
            Description = description,
            School = school,
            DegreeLevel = degreeLevel,
            EstimatedMonths = estimatedMonths,
            TotalCreditHours = totalCreditHours,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetAdmissionRequirements(
        int minCertifications,
        int minHours,
        decimal minSuccessRate,
        string? requiredCertificationsJson = null)
    {
        // Every argument overwrites its field, so a null requiredCertificationsJson clears any
        // earlier list.
        MinimumCertificationsRequired = minCertifications;
        MinimumHoursRequired = minHours;
        MinimumSuccessRate = minSuccessRate;
        RequiredCertificationsJson = requiredCertificationsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetCapstoneRequirement(bool required, string? description = null)
    {
        RequiresCapstone = required;
        CapstoneDescription = description;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetCompletionMultiplier(decimal multiplier)
    {
        // The minimum is inclusive: 1.0 is accepted and 0.99 throws. There is no upper limit.
        if (multiplier < 1.0m)
            throw new ArgumentException("Multiplier must be at least 1.0", nameof(multiplier));
        
        CompletionMultiplier = multiplier;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDisplayProperties(int order, string iconClass)
    {
        DisplayOrder = order;
        // The icon class is stored as given, with no null or blank check.
        IconClass = iconClass;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetActive(bool active)
    {
        IsActive = active;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// A course within a diploma program. 
/// Each course ties to a CertificationModule, requiring credit hours and passing.
/// </summary>
public class DiplomaCourse : BaseEntity
{

    /// <summary>
    /// Not validated, so Guid.Empty is accepted by Create.
    /// </summary>
    public Guid DiplomaProgramId { get; private set; }
    public virtual DiplomaProgram DiplomaProgram { get; private set; } = null!;

    /// <summary>
    /// Stored in upper case through Create, so "dd-101" becomes "DD-101".
    /// </summary>
    public string CourseCode { get; private set; } = string.Empty; // e.g., "DD-101"
    public string Title { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public int CreditHours { get; private set; }
    public int SequenceOrder { get; private set; }
    public bool IsRequired { get; private set; } = true;

    // Links to actual certification that must be passed
    public Guid? CertificationModuleId { get; private set; }
    public virtual CertificationModule? CertificationModule { get; private set; }

    // Prerequisites (other course codes that must be completed first)
    public string? PrerequisitesJson { get; private set; }

    /// <summary>
    /// Outside the class, instances come from Create.
    /// </summary>
    private DiplomaCourse() { }

    public static DiplomaCourse Create(
        Guid diplomaProgramId,
        string courseCode,
        string title,
        string description,
        int creditHours,
        int sequenceOrder,
        bool isRequired = true)
    {
        // Unlike DiplomaProgram.Create, nothing is validated here. A null courseCode fails with a
        // NullReferenceException from ToUpperInvariant instead of an ArgumentException.
        return new DiplomaCourse
        {
            DiplomaProgramId = diplomaProgramId,
            CourseCode = courseCode.ToUpperInvariant(),
            Title = title,
            Description = description,
            CreditHours = creditHours,
            SequenceOrder = sequenceOrder,
            IsRequired = isRequired,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces any earlier link. This method cannot clear the link, because it takes a
    /// non-nullable Guid.
    /// </summary>
    public void LinkToCertificationModule(Guid moduleId)
    {
        CertificationModuleId = moduleId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The JSON is stored without parsing, so its content is not checked against the program's
    /// course codes.
    /// </summary>
    public void SetPrerequisites(string prerequisitesJson)
    {
        PrerequisitesJson = prerequisitesJson;
        UpdatedAt = DateTime.UtcNow;
    }
}

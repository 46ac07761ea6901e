using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Query for getting the capstone/practical assessment status for a certificate.
/// </summary>
public class GetCapstoneStatusQuery : IQuery<CapstoneStatusDto>
{
    /// <summary>
    /// The ID of the user's enrolled certificate.
    /// </summary>
    public Guid CertificateId { get; set; }
}

/// <summary>
/// DTO for capstone/practical assessment status.
/// </summary>
public class CapstoneStatusDto
{
    /// <summary>
    /// The certification code.
    /// </summary>
    public string CertificationCode { get; set; } = string.Empty;

    /// <summary>
    /// The certification name.
    /// </summary>
    public string CertificationName { get; set; } = string.Empty;

    /// <summary>
    /// Whether this certification requires a practical/capstone assessment.
    /// </summary>
    public bool RequiresCapstone { get; set; }

    /// <summary>
    /// Whether the user has met all prerequisites for the capstone.
    /// </summary>
    public bool IsEligible { get; set; }

    /// <summary>
    /// List of prerequisites and their completion status.
    /// </summary>
    public List<CapstonePrerequisiteDto> Prerequisites { get; set; } = new();

    /// <summary>
    /// Whether the user has submitted their capstone project.
    /// </summary>
    public bool IsSubmitted { get; set; }

    /// <summary>
    /// When the capstone was submitted.
    /// </summary>
    public DateTime? SubmittedAt { get; set; }

    /// <summary>
    /// Whether the capstone has been graded and approved.
    /// </summary>
    public bool IsGraded { get; set; }

    /// <summary>
    /// Grade or score for the capstone (if graded).
    /// </summary>
    public string? Grade { get; set; }

    /// <summary>
    /// Feedback from the evaluator (if graded).
    /// </summary>
    public string? Feedback { get; set; }
}

/// <summary>
/// A prerequisite for capstone eligibility.
/// </summary>
public class CapstonePrerequisiteDto
{
    /// <summary>
    /// Name of the prerequisite.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Whether this prerequisite has been met.
    /// </summary>
    public bool IsMet { get; set; }

    /// <summary>
    /// Optional details about the prerequisite status.
    /// </summary>
    public string? Details { get; set; }
}

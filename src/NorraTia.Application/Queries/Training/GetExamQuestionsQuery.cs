using NorraTia.Application.DTOs.Training;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Query to get exam questions for a certificate
/// </summary>
public class GetExamQuestionsQuery : IQuery<ExamSessionDto>
{
    /// <summary>
    /// Gets or sets the certificate ID
    /// </summary>
    public Guid CertificateId { get; set; }

    /// <summary>
    /// Gets or sets the exam type (e.g., Written, Practical)
    /// </summary>
    public string ExamType { get; set; } = "Written";

    /// <summary>
    /// Gets or sets the era filter (optional)
    /// </summary>
    public string? Era { get; set; }

    /// <summary>
    /// Gets or sets whether to resume an existing paused exam
    /// </summary>
    public bool ResumeExisting { get; set; } = true;

    /// <summary>
    /// Gets or sets the random seed for deterministic question selection
    /// </summary>
    public int? RandomSeed { get; set; }
}

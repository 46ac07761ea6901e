using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Query to get detailed information about a specific certification.
/// </summary>
public class GetCertificationDetailQuery : IQuery<Application.DTOs.Training.CertificationDetailDto>
{
    /// <summary>
    /// Certification ID to retrieve (alternative to Code).
    /// </summary>
    public Guid CertificationId { get; set; }

    /// <summary>
    /// Certification code to retrieve (alternative to Id).
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// Whether to include the user's enrollment/progress info.
    /// </summary>
    public bool IncludeUserProgress { get; set; } = true;
}

using NorraTia.Application.DTOs.Training;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Query to get module content with all sections and knowledge check.
/// Supports resolution by ModuleId (GUID) or ModuleCode (e.g., "CEMT-1").
/// </summary>
public class GetModuleContentQuery : IQuery<ModuleContentDto>
{
    /// <summary>
    /// Gets or sets the module ID (GUID) - takes precedence over ModuleCode
    /// </summary>
    public Guid ModuleId { get; set; }

    /// <summary>
    /// Gets or sets the module code (e.g., "CEMT-1") - used when ModuleId is not provided
    /// </summary>
    public string? ModuleCode { get; set; }

    /// <summary>
    /// Gets or sets the certificate ID (for user progress tracking)
    /// </summary>
    public Guid? CertificateId { get; set; }

    /// <summary>
    /// Gets or sets whether to include knowledge check questions
    /// </summary>
    public bool IncludeKnowledgeCheck { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to include navigation info (prev/next modules)
    /// </summary>
    public bool IncludeNavigation { get; set; } = true;
}

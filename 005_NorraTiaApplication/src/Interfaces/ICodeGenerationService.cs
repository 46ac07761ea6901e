using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

// ===== Request/Response Models =====

public class CodeGenerateRequest
{
    /// <summary>
    /// Target code types to generate
    /// </summary>
    public List<CodeType> TargetTypes { get; set; } = new();

    /// <summary>
    /// Data source: "LAYOUT", "FLEET", "INVENTORY", "NETWORK", "CUSTOM"
    /// </summary>
    public string DataSource { get; set; } = string.Empty;

    /// <summary>
    /// Template ID if using a template (optional)
    /// </summary>
    public Guid? TemplateId { get; set; }

    /// <summary>
    /// Custom data (used when DataSource = "CUSTOM")
    /// </summary>
    public CodeGenerateFromDataRequest? CustomData { get; set; }

    /// <summary>
    /// Whether to save generated codes to organization database
    /// </summary>
    public bool SaveToDatabase { get; set; } = true;
}

/// <summary>
/// Custom data request for freestyle code generation
/// </summary>
public class CodeGenerateFromDataRequest
{
    /// <summary>
    /// Entity type identifier (user-defined)
    /// </summary>
    public string EntityType { get; set; } = string.Empty;

    /// <summary>
    /// Custom data payload (any structure)
    /// </summary>
    public object CustomData { get; set; } = new { };

    /// <summary>
    /// Optional display label
    /// </summary>
    public string? Title { get; set; }
}

/// <summary>
/// Counts describe the run: TotalEntitiesScanned covers the whole source, CodesGenerated and
/// FailedCount the outcomes.
/// </summary>
public class CodeGenerateResult
{
    /// <summary>
    /// Batch identifier for grouped codes
    /// </summary>
    public Guid BatchId { get; set; }

    /// <summary>
    /// Source snapshot ID
    /// </summary>
    public Guid SourceDataSnapshotId { get; set; }

    /// <summary>
    /// Individual generated codes
    /// </summary>
    public List<GeneratedCode> GeneratedCodes { get; set; } = new();

    /// <summary>
    /// Total entities scanned from the data source
    /// </summary>
    public int TotalEntitiesScanned { get; set; }

    /// <summary>
    /// Count of codes successfully generated
    /// </summary>
    public int CodesGenerated { get; set; }

    /// <summary>
    /// Count of codes that failed to generate
    /// </summary>
    public int FailedCount { get; set; }

    /// <summary>
    /// PDF check template (null if not requested)
    /// </summary>
    public byte[]? CheckTemplatePdf { get; set; }
}

/// <summary>
/// OrganizationId is needed even without a template; TemplateId is looked up within that
/// organization when given.
/// </summary>
public class BatchPdfRequest
{
    /// <summary>
    /// Codes to include
    /// </summary>
    public List<GeneratedCode> Codes { get; set; } = new();

    /// <summary>
    /// Template ID for formatting (optional)
    /// </summary>
    public Guid? TemplateId { get; set; }

    /// <summary>
    /// Organization ID to retrieve template from database
    /// </summary>
    public Guid OrganizationId { get; set; }
}

// ===== Service Interface =====

public interface ICodeGenerationService
{
    /// <summary>
    /// Generate codes from a data source (primary method)
    /// </summary>
    Task<CodeGenerateResult> GenerateAsync(CodeGenerateRequest request, CancellationToken ct = default);

    /// <summary>
    /// Generate batch PDF from generated codes
    /// </summary>
    Task<byte[]> GenerateBatchPdfAsync(BatchPdfRequest request, CancellationToken ct = default);
}

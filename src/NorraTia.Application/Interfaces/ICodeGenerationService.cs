using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

// ===== Request/Response Models =====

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

/*
 * Holds a query result: a list of asset summaries for 3D generation, plus a flag and an optional
 * tier name about an upgrade requirement.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Model3D;

public class GetAssetsFor3DGenerationResult
{
    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check.
    /// </summary>
    public List<AssetFor3DDto> Assets { get; set; } = new();
    public bool RequiresUpgrade { get; set; }
    public string? RequiredTier { get; set; }
}

public class AssetFor3DDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ReportingMark { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public bool HasAll6Photos { get; set; }
    public bool HasModel3D { get; set; }
    public string? Model3DStatus { get; set; }
}

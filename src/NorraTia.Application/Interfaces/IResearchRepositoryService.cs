/*
 * Input records for creating research entries: a source, a fact taken from a source, and a photo.
 * Facts and photos name their subject by the EntityType and EntityId pair. A fact must carry a
 * SourceId, while a photo's SourceId is optional. Members marked required must be set in the
 * object initializer, and every other member defaults to null.
 */
namespace NorraTia.Application.Interfaces;

public record CreateResearchSourceDto
{
    public required string SourceType { get; init; }
    public required string SourceName { get; init; }
    public string? Url { get; init; }
    public int? ReliabilityScore { get; init; }
    public string? RawContent { get; init; }
    public string? ExtractedData { get; init; }
    public Guid? CreatedByUserId { get; init; }
}

public record CreateResearchFactDto
{
    public required string EntityType { get; init; }
    public required Guid EntityId { get; init; }
    public required Guid SourceId { get; init; }
    public required string FactType { get; init; }
    public required string FactValue { get; init; }
    public int? Confidence { get; init; }
}

public record CreateResearchPhotoDto
{
    public required string EntityType { get; init; }
    public required Guid EntityId { get; init; }
    public Guid? SourceId { get; init; }
    public required string PhotoOrigin { get; init; }
    public Guid? UploadedByUserId { get; init; }
    public required string OriginalUrl { get; init; }
    public string? Caption { get; init; }
    public string? Era { get; init; }
    public string? Photographer { get; init; }
    public string? LicenseType { get; init; }
}

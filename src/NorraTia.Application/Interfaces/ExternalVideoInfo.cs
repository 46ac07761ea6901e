/*
 * Identifies an externally hosted video by provider and id, with its embed URL.
 */
namespace NorraTia.Application.Interfaces;

public sealed class ExternalVideoInfo
{
	public required string Provider { get; init; }
	public required string ExternalId { get; init; }
	public required string EmbedUrl { get; init; }
}

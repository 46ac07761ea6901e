namespace NorraTia.Domain.Models.Content;

/// <summary>
/// The envelope's "metadata" block; no field of it is read yet.
/// </summary>
public sealed class ContentMetadata
{
}

/// <summary>
/// One entry of <see cref="ContentScoring.Tiers"/>; no field of it is read yet.
/// </summary>
public sealed class ContentScoringTier
{
}

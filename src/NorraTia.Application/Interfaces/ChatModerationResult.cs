using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Moderation result returned after processing a chat message
/// </summary>
public record ChatModerationResult
{
    /// <summary>
    /// Whether the message should be hidden/blocked
    /// </summary>
    public bool ShouldBlock { get; init; }

    /// <summary>
    /// Whether the message was filtered (some words replaced)
    /// </summary>
    public bool ShouldFilter { get; init; }

    /// <summary>
    /// The filtered/sanitized version of the message with replaced words
    /// </summary>
    public string FilteredContent { get; init; }

    /// <summary>
    /// Whether profanity or banned words were detected
    /// </summary>
    public bool ContainsProfanity { get; init; }

    /// <summary>
    /// Toxicity score (0.0 to 1.0)
    /// </summary>
    public decimal ToxicityScore { get; init; }

    /// <summary>
    /// Spam confidence score (0.0 to 1.0)
    /// </summary>
    public decimal SpamScore { get; init; }

    /// <summary>
    /// Whether personal information (email, phone) was detected
    /// </summary>
    public bool HasPersonalInfo { get; init; }

    /// <summary>
    /// Reason for blocking or filtering
    /// </summary>
    public string? BlockReason { get; init; }

    /// <summary>
    /// List of specific words that were filtered
    /// </summary>
    public List<string> FilteredWords { get; init; } = [];

    /// <summary>
    /// Violation categories detected
    /// </summary>
    public List<string> ViolationCategories { get; init; } = [];
}

using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A comment on a <see cref="FeatureRequest"/>, optionally a reply to another comment; the team's
/// answers are marked <see cref="IsOfficialResponse"/>.
/// </summary>
public class FeatureComment : BaseEntity
{
    public Guid FeatureRequestId { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? ParentCommentId { get; private set; }
    public string Content { get; private set; } = string.Empty;
    public bool IsOfficialResponse { get; private set; }

    private FeatureComment() { } // EF Core

    public static FeatureComment Create(Guid featureRequestId, Guid userId, string content, Guid? parentCommentId, bool isOfficialResponse)
    {
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Content is required", nameof(content));

        return new FeatureComment
        {
            FeatureRequestId = featureRequestId,
            UserId = userId,
            ParentCommentId = parentCommentId,
            Content = content.Trim(),
            IsOfficialResponse = isOfficialResponse,
            CreatedAt = DateTime.UtcNow
        };
    }
}

using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// One user's vote on a <see cref="FeatureRequest"/>: +1, 0 (withdrawn) or -1, with an
/// importance from 1 to 5. <see cref="WeightedValue"/> is vote × importance × (1 + MRR / 100),
/// so a paying user's vote counts a little more; a user without a plan gets the base weight.
/// </summary>
public class FeatureVote : BaseEntity
{
    public Guid FeatureRequestId { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? OrganizationId { get; private set; }
    public int VoteValue { get; private set; }
    public int Importance { get; private set; }

    /// <summary>Monthly recurring revenue of the voter's plan when the vote was cast.</summary>
    public decimal UserMrr { get; private set; }
    public decimal WeightedValue { get; private set; }

    private FeatureVote() { } // EF Core

    public static FeatureVote Create(Guid featureRequestId, Guid userId, int importance, decimal userMrr, Guid? organizationId, int voteValue)
    {
        var vote = new FeatureVote
        {
            FeatureRequestId = featureRequestId,
            UserId = userId,
            OrganizationId = organizationId,
            UserMrr = Math.Max(0m, userMrr),
            CreatedAt = DateTime.UtcNow
        };
        vote.Importance = CheckImportance(importance);
        vote.VoteValue = CheckVote(voteValue);
        vote.Reweigh();
        return vote;
    }

    public void UpdateImportance(int importance)
    {
        Importance = CheckImportance(importance);
        Reweigh();
    }

    public void ChangeVote(int voteValue)
    {
        VoteValue = CheckVote(voteValue);
        Reweigh();
    }

    private void Reweigh()
    {
        WeightedValue = VoteValue * Importance * (1m + UserMrr / 100m);
        UpdatedAt = DateTime.UtcNow;
    }

    private static int CheckImportance(int importance) =>
        importance is >= 1 and <= 5 ? importance : throw new ArgumentOutOfRangeException(nameof(importance), "Importance must be between 1 and 5");

    private static int CheckVote(int voteValue) =>
        voteValue is >= -1 and <= 1 ? voteValue : throw new ArgumentOutOfRangeException(nameof(voteValue), "Vote must be -1, 0 or +1");
}

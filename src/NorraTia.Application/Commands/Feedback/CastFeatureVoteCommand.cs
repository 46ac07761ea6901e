using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Command to cast a vote on a feature request
/// </summary>
public class CastFeatureVoteCommand : ICommand<CastFeatureVoteResult>
{
    /// <summary>
    /// ID of the feature request
    /// </summary>
    public Guid FeatureRequestId { get; set; }
    
    /// <summary>
    /// ID of the voting user
    /// </summary>
    public Guid UserId { get; set; }
    
    /// <summary>
    /// Organization ID (optional)
    /// </summary>
    public Guid? OrganizationId { get; set; }
    
    /// <summary>
    /// Importance level (1-5, default 3)
    /// </summary>
    public int Importance { get; set; } = 3;
    
    /// <summary>
    /// Vote value: +1 = upvote, 0 = neutral/remove vote, -1 = downvote
    /// </summary>
    public int VoteValue { get; set; } = 1;
}

/// <summary>
/// Result of casting a vote
/// </summary>
public class CastFeatureVoteResult
{
    /// <summary>
    /// Whether the vote was cast successfully
    /// </summary>
    public bool IsSuccess { get; set; }
    
    /// <summary>
    /// Error message if failed
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// ID of the created/updated vote
    /// </summary>
    public Guid? VoteId { get; set; }
    
    /// <summary>
    /// Whether the vote was an update (not new)
    /// </summary>
    public bool WasUpdated { get; set; }
    
    /// <summary>
    /// New total vote count
    /// </summary>
    public int NewTotalVotes { get; set; }
    
    /// <summary>
    /// New weighted score
    /// </summary>
    public decimal NewWeightedScore { get; set; }

    /// <summary>
    /// Whether the user exceeded their monthly vote quota
    /// </summary>
    public bool QuotaExceeded { get; set; }

    /// <summary>
    /// Suggested upgrade tier if applicable
    /// </summary>
    public string? SuggestedUpgradeTier { get; set; }
}

/// <summary>
/// Handler for CastFeatureVoteCommand
/// </summary>
public class CastFeatureVoteCommandHandler : ICommandHandler<CastFeatureVoteCommand, CastFeatureVoteResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly IFeedbackNotificationService _notificationService;
    private readonly ILogger<CastFeatureVoteCommandHandler> _logger;
    
    private const int HighVoteThreshold = 10;
    private const decimal HighWeightedScoreThreshold = 100m;
    
    public CastFeatureVoteCommandHandler(
        IApplicationDbContext context,
        ISubscriptionService subscriptionService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        IFeedbackNotificationService notificationService,
        ILogger<CastFeatureVoteCommandHandler> logger)
    {
        _context = context;
        _subscriptionService = subscriptionService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _notificationService = notificationService;
        _logger = logger;
    }
    
    public async Task<CastFeatureVoteResult> HandleAsync(CastFeatureVoteCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // 1. Check entitlements - Marketplace voting is available to all users now!
            if (command.OrganizationId.HasValue)
            {
                var orgIdValue = command.OrganizationId.Value;
                
                // We keep the log of whether they have a paid plan for tracking purposes, but we don't return an error.
                var marketplaceCheck = await _subscriptionEnforcement.CanAccessMarketplaceAsync(orgIdValue, requiresTransactionAccess: false, cancellationToken);
                if (!marketplaceCheck.IsAllowed)
                {
                    _logger.LogDebug("User {UserId} voting with limited plan. Vote will have base weighting.", command.UserId);
                }
            }

            // 2. Check if feature request exists
            var featureRequest = await _context.FeatureRequests
                .FirstOrDefaultAsync(f => f.Id == command.FeatureRequestId && f.DeletedAt == null, cancellationToken);

            if (featureRequest == null)
            {
                return new CastFeatureVoteResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Feature request not found"
                };
            }

            // 2. Check for existing vote
            var existingVote = await _context.FeatureVotes
                .FirstOrDefaultAsync(v => v.FeatureRequestId == command.FeatureRequestId && 
                                          v.UserId == command.UserId && 
                                          v.DeletedAt == null, cancellationToken);

            // Use the subscription plan's monthly price as the user's MRR for vote weighting
            decimal userMrr = 0;
            if (command.OrganizationId.HasValue)
            {
                // Get the organization's active subscription
                var subscription = await _subscriptionService.GetActiveSubscriptionAsync(
                    command.OrganizationId.Value, cancellationToken);
                
                if (subscription != null)
                {
                    var plan = await _context.SubscriptionPlans
                        .AsNoTracking()
                        .FirstOrDefaultAsync(p => p.Id == subscription.SubscriptionPlanId, cancellationToken);
                    userMrr = plan?.MonthlyPriceCents != null 
                        ? plan.MonthlyPriceCents / 100m 
                        : 0m;
                }
            }

            var wasUpdated = false;
            Guid voteId;

            if (existingVote != null)
            {
                // Update existing vote
                existingVote.UpdateImportance(command.Importance);
                if (existingVote.VoteValue != command.VoteValue)
                {
                    existingVote.ChangeVote(command.VoteValue);
                }
                voteId = existingVote.Id;
                wasUpdated = true;
            }
            else
            {
                // Create new vote
                var vote = FeatureVote.Create(
                    command.FeatureRequestId,
                    command.UserId,
                    command.Importance,
                    userMrr,
                    command.OrganizationId,
                    command.VoteValue);
                
                _context.FeatureVotes.Add(vote);
                voteId = vote.Id;
            }

            await _context.SaveChangesAsync(cancellationToken);

            // 3. Update aggregate voting counts on feature request
            var allVotes = await _context.FeatureVotes
                .Where(v => v.FeatureRequestId == command.FeatureRequestId && v.DeletedAt == null)
                .ToListAsync(cancellationToken);

            var totalVotes = allVotes.Sum(v => v.VoteValue);
            var weightedScore = allVotes.Sum(v => v.WeightedValue);
            var uniqueVoters = allVotes.Select(v => v.UserId).Distinct().Count();
            
            featureRequest.UpdateVotingAggregates(totalVotes, weightedScore, uniqueVoters);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} voted on feature {FeatureId} with importance {Importance}",
                command.UserId, command.FeatureRequestId, command.Importance);

            // 4. Check for high vote threshold and send alerts (only on new votes)
            if (!wasUpdated)
            {
                var previousWeightedScore = weightedScore - allVotes.Where(v => v.UserId == command.UserId).Sum(v => v.WeightedValue);
                var reachedThreshold = totalVotes >= HighVoteThreshold || weightedScore >= HighWeightedScoreThreshold;
                var wasBelowThreshold = (totalVotes - 1) < HighVoteThreshold && previousWeightedScore < HighWeightedScoreThreshold;

                if (reachedThreshold && wasBelowThreshold)
                {
                    _notificationService.AlertAdminsAboutHighVoteFeatureAsync(
                        featureRequest.Title,
                        featureRequest.PublicId,
                        totalVotes,
                        weightedScore,
                        cancellationToken);
                }
            }

            return new CastFeatureVoteResult
            {
                IsSuccess = true,
                VoteId = voteId,
                WasUpdated = wasUpdated,
                NewTotalVotes = totalVotes,
                NewWeightedScore = weightedScore
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error casting vote for feature {FeatureId}", command.FeatureRequestId);
            return new CastFeatureVoteResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while casting your vote"
            };
        }
    }
}

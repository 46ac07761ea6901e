/*
 * Withdraws a user's vote on a feature request by setting DeletedAt on their active vote and
 * saving. It then recounts the remaining active votes to refresh the request's totals and saves
 * again. A missing vote is reported as an error, while a missing feature request still counts as
 * success with zero totals.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Remove feature vote command
/// </summary>
public class RemoveFeatureVoteCommand : ICommand<RemoveFeatureVoteResult>
{
    public Guid FeatureRequestId { get; set; }
    public Guid UserId { get; set; }
}

public class RemoveFeatureVoteResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// This is the sum of VoteValue over the active votes, not the number of votes.
    /// </summary>
    public int NewTotalVotes { get; set; }
    public decimal NewWeightedScore { get; set; }
}

public class RemoveFeatureVoteCommandHandler : ICommandHandler<RemoveFeatureVoteCommand, RemoveFeatureVoteResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RemoveFeatureVoteCommandHandler> _logger;

    public RemoveFeatureVoteCommandHandler(
        IApplicationDbContext context,
        ILogger<RemoveFeatureVoteCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<RemoveFeatureVoteResult> HandleAsync(RemoveFeatureVoteCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var existingVote = await _context.FeatureVotes
                .FirstOrDefaultAsync(v => v.FeatureRequestId == command.FeatureRequestId &&
                    v.UserId == command.UserId &&
                    v.DeletedAt == null,
                    cancellationToken);

            if (existingVote == null)
            {
                return new RemoveFeatureVoteResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Vote not found"
                };
            }

            // A soft delete: the row stays, and every query here excludes it through the DeletedAt
            // == null filter.
            existingVote.DeletedAt = DateTime.UtcNow;

            // Saving before the recount means the recount query below, which reads from the
            // database, no longer sees the withdrawn vote.
            await _context.SaveChangesAsync(cancellationToken);

            // Update aggregates
            var featureRequest = await _context.FeatureRequests
                .FirstOrDefaultAsync(f => f.Id == command.FeatureRequestId, cancellationToken);

            if (featureRequest != null)
            {
                var allVotes = await _context.FeatureVotes
                    .Where(v => v.FeatureRequestId == command.FeatureRequestId && v.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                // Suppose the remaining active votes come from two users, with VoteValue 1 and 2
                // and WeightedValue 1.5 and 2.0. Then totalVotes is 3, weightedScore is 3.5 and
                // uniqueVoters is 2. With no votes left, all three are 0, and two votes by one
                // user count once in uniqueVoters.
                var totalVotes = allVotes.Sum(v => v.VoteValue);
                var weightedScore = allVotes.Sum(v => v.WeightedValue);
                var uniqueVoters = allVotes.Select(v => v.UserId).Distinct().Count();

                featureRequest.UpdateVotingAggregates(totalVotes, weightedScore, uniqueVoters);

                await _context.SaveChangesAsync(cancellationToken);

                return new RemoveFeatureVoteResult
                {
                    IsSuccess = true,
                    NewTotalVotes = totalVotes,
                    NewWeightedScore = weightedScore
                };
            }

            // By this point the vote has already been removed and saved, so success is returned
            // even though no aggregates were updated.
            return new RemoveFeatureVoteResult
            {
                IsSuccess = true,
                NewTotalVotes = 0,
                NewWeightedScore = 0
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing vote for feature {FeatureId}", command.FeatureRequestId);
            return new RemoveFeatureVoteResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while removing your vote"
            };
        }
    }
}

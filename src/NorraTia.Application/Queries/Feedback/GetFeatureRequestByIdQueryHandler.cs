/*
 * Loads one feature request by id as a detail DTO and returns it wrapped in a success-or-error
 * result. The main query runs first and stops early if nothing matches. The optional sections then
 * add to the same DTO: the caller's own vote when a user id is given, the comment tree when
 * IncludeComments is set, and the ten highest-weighted voters when IncludeTopVoters is set.
 * Soft-deleted rows, meaning those with DeletedAt set, are left out at every stage.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Feedback;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

public class GetFeatureRequestByIdQueryHandler : IQueryHandler<GetFeatureRequestByIdQuery, GetFeatureRequestByIdResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetFeatureRequestByIdQueryHandler> _logger;

    public GetFeatureRequestByIdQueryHandler(
        IApplicationDbContext context,
        ILogger<GetFeatureRequestByIdQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Never throws for lookup or database failures; callers read IsSuccess and ErrorMessage
    /// instead.
    /// </summary>
    public async Task<GetFeatureRequestByIdResult> HandleAsync(GetFeatureRequestByIdQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // Matching is by Id with DeletedAt null, so a soft-deleted request reads as not found.
            // For anonymous requests RequestedByUserId is replaced with its type's default, so the
            // requester is hidden. CommentCount counts every non-deleted comment, replies
            // included, and is computed in the database.
            var featureRequest = await _context.FeatureRequests
                .AsNoTracking()
                .Where(f => f.Id == query.FeatureRequestId && f.DeletedAt == null)
                .Select(f => new FeatureRequestDetailDto
                {
                    Id = f.Id,
                    PublicId = f.PublicId,
                    RequestedByUserId = f.IsAnonymous ? default : f.RequestedByUserId,
                    IsAnonymous = f.IsAnonymous,
                    Title = f.Title,
                    Description = f.Description,
                    Category = f.Category,
                    UseCase = f.UseCase,
                    TotalVotes = f.TotalVotes,
                    WeightedScore = f.WeightedScore,
                    UniqueVoters = f.UniqueVoters,
                    Status = f.Status,
                    PlannedRelease = f.PlannedRelease,
                    ShippedAt = f.ShippedAt,
                    ShippedInVersion = f.ShippedInVersion,
                    OfficialResponse = f.OfficialResponse,
                    RespondedAt = f.RespondedAt,
                    CreatedAt = f.CreatedAt,
                    UpdatedAt = f.UpdatedAt,
                    CommentCount = f.Comments.Count(c => c.DeletedAt == null)
                })
                .FirstOrDefaultAsync(cancellationToken);

            // A missing id and a soft-deleted request give the same message, so callers cannot
            // tell them apart.
            if (featureRequest == null)
            {
                return new GetFeatureRequestByIdResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Feature request not found"
                };
            }

            // Check if the current user has voted
            if (query.UserId.HasValue)
            {
                // Only Importance is projected. The anonymous wrapper lets a missing row, giving
                // null, be told apart from a row whose Importance is itself a default value.
                var userVote = await _context.FeatureVotes
                    .AsNoTracking()
                    .Where(v => v.FeatureRequestId == query.FeatureRequestId
                        && v.UserId == query.UserId
                        && v.DeletedAt == null)
                    .Select(v => new { v.Importance })
                    .FirstOrDefaultAsync(cancellationToken);

                // With no active vote, HasUserVoted is false and UserVoteImportance is null. When
                // UserId is absent, neither field is assigned here.
                featureRequest.HasUserVoted = userVote != null;
                featureRequest.UserVoteImportance = userVote?.Importance;
            }

            // Load comments if requested
            if (query.IncludeComments)
            {
                // Top-level comments only, with ParentCommentId null. Official responses sort
                // first because true orders above false when descending, and within each group the
                // newest come first.
                var comments = await _context.FeatureComments
                    .AsNoTracking()
                    .Where(c => c.FeatureRequestId == query.FeatureRequestId
                        && c.ParentCommentId == null
                        && c.DeletedAt == null)
                    .OrderByDescending(c => c.IsOfficialResponse)
                    .ThenByDescending(c => c.CreatedAt)
                    .Select(c => new FeatureCommentDto
                    {
                        Id = c.Id,
                        FeatureRequestId = c.FeatureRequestId,
                        UserId = c.UserId,
                        ParentCommentId = c.ParentCommentId,
                        Content = c.Content,
                        IsOfficialResponse = c.IsOfficialResponse,
                        CreatedAt = c.CreatedAt,
                        UpdatedAt = c.UpdatedAt
                    })
                    .ToListAsync(cancellationToken);

                // Load replies for each comment
                foreach (var comment in comments)
                {
                    // Runs one extra query per top-level comment, so 20 comments cost 20 further
                    // round trips. Replies are ordered oldest first, and only direct replies are
                    // loaded; the reply DTOs get no Replies of their own here.
                    comment.Replies = await _context.FeatureComments
                        .AsNoTracking()
                        .Where(c => c.ParentCommentId == comment.Id && c.DeletedAt == null)
                        .OrderBy(c => c.CreatedAt)
                        .Select(c => new FeatureCommentDto
                        {
                            Id = c.Id,
                            FeatureRequestId = c.FeatureRequestId,
                            UserId = c.UserId,
                            ParentCommentId = c.ParentCommentId,
                            Content = c.Content,
                            IsOfficialResponse = c.IsOfficialResponse,
                            CreatedAt = c.CreatedAt,
                            UpdatedAt = c.UpdatedAt
                        })
                        .ToListAsync(cancellationToken);
                }

                // Set only when IncludeComments is true; otherwise this method never assigns
                // Comments.
                featureRequest.Comments = comments;
            }

            // Load top voters if requested
            if (query.IncludeTopVoters)
            {
                // Picks at most ten non-deleted votes with the highest WeightedValue. Only
                // Importance and the creation time are exposed, not who voted.
                featureRequest.TopVoters = await _context.FeatureVotes
                    .AsNoTracking()
                    .Where(v => v.FeatureRequestId == query.FeatureRequestId && v.DeletedAt == null)
                    .OrderByDescending(v => v.WeightedValue)
                    .Take(10)
                    .Select(v => new FeatureVoteSummaryDto
                    {
                        Importance = v.Importance,
                        VotedAt = v.CreatedAt
                    })
                    .ToListAsync(cancellationToken);
            }

            return new GetFeatureRequestByIdResult
            {
                IsSuccess = true,
                FeatureRequest = featureRequest
            };
        }
        catch (Exception ex)
        {
            // Every exception is logged with the feature id and turned into a generic failure,
            // including a cancellation raised through cancellationToken.
            _logger.LogError(ex, "Error getting feature request {FeatureId}", query.FeatureRequestId);
            return new GetFeatureRequestByIdResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while fetching the feature request"
            };
        }
    }
}

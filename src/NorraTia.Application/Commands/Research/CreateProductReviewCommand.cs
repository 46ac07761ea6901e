/*
 * Handles a signed-in user's request to post a product review. It checks, in order, that the
 * rating is in range, that the user is signed in, that the product exists and isn't soft-deleted,
 * and that the user has no live review of it; the first check that fails returns a failed result
 * with a message. Otherwise it builds the review and adds it. It then recomputes the product's
 * stored average rating and review count, and persists both with one SaveChangesAsync call. On
 * success the result carries the new review's id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Model;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Research;

public class CreateProductReviewCommand : ICommand<CreateProductReviewResult>
{
    public Guid ProductId { get; set; }
    public int Rating { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
    public string? Pros { get; set; }
    public string? Cons { get; set; }
}

public class CreateProductReviewResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? ReviewId { get; set; }
}

public class CreateProductReviewCommandHandler : ICommandHandler<CreateProductReviewCommand, CreateProductReviewResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateProductReviewCommandHandler> _logger;

    public CreateProductReviewCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CreateProductReviewCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<CreateProductReviewResult> HandleAsync(CreateProductReviewCommand command, CancellationToken ct = default)
    {
        // Out-of-range ratings are rejected before any lookup, so 0 or 6 fail without touching the
        // database, while 1 and 5 pass.
        if (command.Rating < 1 || command.Rating > 5)
        {
            return new CreateProductReviewResult
            {
                Success = false,
                ErrorMessage = "Rating must be between 1 and 5."
            };
        }

        var userId = await _currentUserService.GetUserIdAsync();
        // A missing id and an empty Guid are both treated as not signed in.
        if (userId == null || userId == Guid.Empty)
        {
            return new CreateProductReviewResult
            {
                Success = false,
                ErrorMessage = "You must be logged in to submit a review."
            };
        }

        // A product with a DeletedAt value counts as not found.
        var product = await _context.ModelProducts
            .FirstOrDefaultAsync(p => p.Id == command.ProductId && p.DeletedAt == null, ct);

        if (product == null)
        {
            return new CreateProductReviewResult
            {
                Success = false,
                ErrorMessage = "Product not found."
            };
        }

        // Check for an existing review by this user for this product
        var existingReview = await _context.ModelReviews
            .FirstOrDefaultAsync(r => r.ProductId == command.ProductId && r.UserId == userId.Value && r.DeletedAt == null, ct);

        // Only reviews without DeletedAt block a new one, so a user whose earlier review was
        // soft-deleted may review the product again.
        if (existingReview != null)
        {
            return new CreateProductReviewResult
            {
                Success = false,
                ErrorMessage = "You have already reviewed this product."
            };
        }

        var review = ModelReview.CreateUserReview(
            command.ProductId,
            userId.Value,
            command.Rating,
            command.Content,
            command.Title
        );

        // Pros and cons are set together, and only when at least one is non-blank; the other is
        // passed through as given, even if blank.
        if (!string.IsNullOrWhiteSpace(command.Pros) || !string.IsNullOrWhiteSpace(command.Cons))
        {
            review.SetProsAndCons(command.Pros, command.Cons);
        }

        _context.ModelReviews.Add(review);

        // Recalculate denormalized rating on the product
        var allRatings = await _context.ModelReviews
            .Where(r => r.ProductId == command.ProductId && r.DeletedAt == null)
            .Select(r => r.Rating)
            .ToListAsync(ct);

        // Include the new review in the calculation
        allRatings.Add(command.Rating);
        // The query above reads rows already in the database and does not include the review just
        // added, so its rating is appended by hand; null ratings are then dropped. Example: saved
        // ratings 5 and 4 plus a new 4 give 13/3, rounded to 4.33, with a count of 3.
        var validRatings = allRatings.Where(r => r.HasValue).Select(r => r!.Value).ToList();

        if (validRatings.Count > 0)
        {
            var avgRating = (decimal)validRatings.Average();
            product.UpdateRating(Math.Round(avgRating, 2), validRatings.Count);
        }

        // This one call writes both the new review and the product's updated rating and count.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "User {UserId} reviewed product {ProductId} with rating {Rating}",
            userId.Value, command.ProductId, command.Rating);

        return new CreateProductReviewResult
        {
            Success = true,
            ReviewId = review.Id
        };
    }
}

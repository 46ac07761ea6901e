/*
 * Serves published help articles and records each user's onboarding and walkthrough progress in
 * the tenant database. Every public method opens its own short-lived context from the factory and
 * disposes it on return, so no tracked entities are shared between calls. Article reads skip
 * unpublished and soft-deleted rows. Search, contextual matching and category grouping load the
 * filtered rows into memory and finish the work with the static helpers at the bottom. Writes
 * change entities through their own methods and then call SaveChangesAsync, and most progress
 * writers create a missing row before changing it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Media;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services;

public class HelpService : IHelpService
{
    /// <summary>
    /// Used by every method to create a fresh context per call.
    /// </summary>
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly ILogger<HelpService> _logger;

    public HelpService(
        IDbContextFactory<TenantDbContext> contextFactory,
        ILogger<HelpService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public async Task<List<HelpArticleDto>> GetAllArticlesAsync(CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Sorts by the stored category string, then by DisplayOrder within each category. MapToDto
        // sits in the final Select, so EF Core runs it on the client after the rows are read.
        return await context.HelpArticles
            .Where(a => a.IsPublished && a.DeletedAt == null)
            .OrderBy(a => a.Category)
            .ThenBy(a => a.DisplayOrder)
            .Select(a => MapToDto(a))
            .ToListAsync(ct);
    }

    public async Task<List<HelpArticleDto>> GetArticlesByCategoryAsync(string category, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // The argument is lower-cased before comparing, so "Billing" matches only rows whose
        // stored category is exactly "billing".
        return await context.HelpArticles
            .Where(a => a.IsPublished && a.DeletedAt == null && a.Category == category.ToLowerInvariant())
            .OrderBy(a => a.DisplayOrder)
            .Select(a => MapToDto(a))
            .ToListAsync(ct);
    }

    public async Task<List<HelpArticleDto>> GetContextualArticlesAsync(string currentPath, CancellationToken ct = default)
    {
        // Only rows with a non-null ContextPattern are loaded, which is what makes the
        // null-forgiving pattern in the filter below valid.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Get all articles with context patterns
        var articlesWithContext = await context.HelpArticles
            .Where(a => a.IsPublished && a.DeletedAt == null && a.ContextPattern != null)
            .ToListAsync(ct);

        // Filter in memory - ContextPattern supports '*' wildcard
        return articlesWithContext
            .Where(a => MatchesContextPattern(currentPath, a.ContextPattern!))
            .OrderBy(a => a.DisplayOrder)
            .Select(a => MapToDto(a))
            .ToList();
    }

    public async Task<HelpArticleDto?> GetArticleBySlugAsync(string slug, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // The slug is lower-cased before lookup. Returns null when no published, non-deleted
        // article has that slug.
        var article = await context.HelpArticles
            .FirstOrDefaultAsync(a => a.Slug == slug.ToLowerInvariant() && a.IsPublished && a.DeletedAt == null, ct);

        return article != null ? MapToDto(article) : null;
    }

    public async Task<List<HelpArticleDto>> SearchArticlesAsync(string query, CancellationToken ct = default)
    {
        // A null, empty or whitespace query returns an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(query))
            return new List<HelpArticleDto>();

        // Splits only on the space character, so "Vision  AI" becomes ["vision", "ai"], while tabs
        // and punctuation stay inside terms.
        var searchTerms = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Load all published articles into memory for complex search
        var allArticles = await context.HelpArticles
            .Where(a => a.IsPublished && a.DeletedAt == null)
            .ToListAsync(ct);

        // Search in memory with relevance scoring
        var results = allArticles
            .Where(a => searchTerms.Any(term =>
                a.Title.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                a.Summary.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                a.Content.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                a.Tags.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(a => CalculateSearchRelevance(a, searchTerms))
            .Take(20)
            .Select(a => MapToDto(a))
            .ToList();

        return results;
    }

    public async Task<List<HelpCategoryDto>> GetCategoriesAsync(CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Grouping happens in memory on the category value exactly as stored, so differently cased
        // spellings form separate groups.
        var articles = await context.HelpArticles
            .Where(a => a.IsPublished && a.DeletedAt == null)
            .ToListAsync(ct);

        var categories = articles
            .GroupBy(a => a.Category)
            .Select(g => new HelpCategoryDto
            {
                Slug = g.Key,
                Name = FormatCategoryName(g.Key),
                Icon = GetCategoryIcon(g.Key),
                ArticleCount = g.Count()
            });

        // Known slugs take their fixed rank. Every unknown slug gets 100 and keeps its
        // first-appearance order among the others.
        return categories.OrderBy(c => GetCategoryOrder(c.Slug)).ToList();
    }

    public async Task IncrementViewCountAsync(string slug, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Unlike the read methods, this lookup does not check publish or deletion state. An
        // unknown slug is ignored without error.
        var article = await context.HelpArticles
            .FirstOrDefaultAsync(a => a.Slug == slug.ToLowerInvariant(), ct);

        if (article != null)
        {
            article.IncrementViewCount();
            await context.SaveChangesAsync(ct);
        }
    }

    public async Task VoteHelpfulAsync(string slug, bool isHelpful, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Matches any article with the slug, published or not. An unknown slug makes the vote a
        // silent no-op.
        var article = await context.HelpArticles
            .FirstOrDefaultAsync(a => a.Slug == slug.ToLowerInvariant(), ct);

        if (article != null)
        {
            if (isHelpful)
                article.VoteHelpful();
            else
                article.VoteNotHelpful();

            await context.SaveChangesAsync(ct);
        }
    }

    // Onboarding methods

    public async Task<OnboardingProgressDto> GetOnboardingProgressAsync(Guid userId, Guid organizationId, CancellationToken ct = default)
    {
        // A read can write: the first call for a user inserts and saves a new progress row.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // The lookup uses only the user ID. organizationId matters only when a new row has to be
        // created.
        var progress = await context.UserOnboardingProgress
            .FirstOrDefaultAsync(p => p.UserId == userId && p.DeletedAt == null, ct);

        if (progress == null)
        {
            // Create new progress record
            progress = UserOnboardingProgress.Create(userId, organizationId);
            context.UserOnboardingProgress.Add(progress);
            await context.SaveChangesAsync(ct);
        }

        // CompletedSteps holds a JSON object mapping step keys to booleans. A JSON null
        // deserializes to null and is replaced with an empty dictionary.
        var completedSteps = JsonSerializer.Deserialize<Dictionary<string, bool>>(progress.CompletedSteps)
            ?? new Dictionary<string, bool>();

        return new OnboardingProgressDto
        {
            UserId = userId,
            CompletedSteps = completedSteps,
            IsCompleted = progress.CompletedAt.HasValue,
            IsDismissed = progress.IsDismissed,
            CompletedAt = progress.CompletedAt
        };
    }

    public async Task CompleteOnboardingStepAsync(Guid userId, Guid organizationId, string stepKey, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        var progress = await context.UserOnboardingProgress
            .FirstOrDefaultAsync(p => p.UserId == userId && p.DeletedAt == null, ct);

        if (progress == null)
        {
            // The new row is only added here. The single SaveChangesAsync at the end stores both
            // the insert and the step change.
            progress = UserOnboardingProgress.Create(userId, organizationId);
            context.UserOnboardingProgress.Add(progress);
        }

        progress.CompleteStep(stepKey);

        // Auto-complete if all main steps are done
        var mainSteps = new[] { "add-item", "upload-photo", "try-vision-ai", "explore-features" };
        // Re-read after CompleteStep so the step just completed counts. Example: with three main
        // steps already true, completing "explore-features" makes all four true and triggers
        // MarkAllCompleted. Extra keys outside the four are ignored.
        var completedSteps = JsonSerializer.Deserialize<Dictionary<string, bool>>(progress.CompletedSteps)
            ?? new Dictionary<string, bool>();

        // A step must be present and set to true. A key stored as false does not count as done.
        if (mainSteps.All(s => completedSteps.TryGetValue(s, out var done) && done))
        {
            progress.MarkAllCompleted();
        }

        await context.SaveChangesAsync(ct);
    }

    /// <summary>
    /// When no row exists nothing happens, whereas DismissWalkthroughAsync creates one.
    /// </summary>
    public async Task DismissOnboardingAsync(Guid userId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        var progress = await context.UserOnboardingProgress
            .FirstOrDefaultAsync(p => p.UserId == userId && p.DeletedAt == null, ct);

        if (progress != null)
        {
            progress.Dismiss();
            await context.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Like dismissal, this does nothing for a user without an active progress row.
    /// </summary>
    public async Task RestoreOnboardingAsync(Guid userId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        var progress = await context.UserOnboardingProgress
            .FirstOrDefaultAsync(p => p.UserId == userId && p.DeletedAt == null, ct);

        if (progress != null)
        {
            progress.Restore();
            await context.SaveChangesAsync(ct);
        }
    }

    public async Task<bool> HasCompletedWalkthroughAsync(Guid userId, string walkthroughKey, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        var progress = await context.UserWalkthroughProgress
            .FirstOrDefaultAsync(p => p.UserId == userId && p.WalkthroughKey == walkthroughKey && p.DeletedAt == null, ct);

        // Dismissing counts the same as completing. With no row, both null-conditional checks
        // compare null to true and yield false.
        return progress?.IsCompleted == true || progress?.IsDismissed == true;
    }

    public async Task CompleteWalkthroughAsync(Guid userId, string walkthroughKey, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        var progress = await context.UserWalkthroughProgress
            .FirstOrDefaultAsync(p => p.UserId == userId && p.WalkthroughKey == walkthroughKey && p.DeletedAt == null, ct);

        if (progress == null)
        {
            // Creates the row on first use, so completing a walkthrough never seen before still
            // persists in one save.
            progress = UserWalkthroughProgress.Create(userId, walkthroughKey);
            context.UserWalkthroughProgress.Add(progress);
        }

        progress.Complete();
        await context.SaveChangesAsync(ct);
    }

    public async Task DismissWalkthroughAsync(Guid userId, string walkthroughKey, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        var progress = await context.UserWalkthroughProgress
            .FirstOrDefaultAsync(p => p.UserId == userId && p.WalkthroughKey == walkthroughKey && p.DeletedAt == null, ct);

        if (progress == null)
        {
            // A missing row is created so the dismissal is recorded even if the walkthrough was
            // never started.
            progress = UserWalkthroughProgress.Create(userId, walkthroughKey);
            context.UserWalkthroughProgress.Add(progress);
        }

        progress.Dismiss();
        await context.SaveChangesAsync(ct);
    }

    // Helper methods

    private static bool MatchesContextPattern(string path, string pattern)
    {
        if (pattern.EndsWith("*"))
        {
            var prefix = pattern[..^1];
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        return path.Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }

    private static int CalculateSearchRelevance(HelpArticle article, string[] terms)
    {
        // Per term, each field adds its weight once however often the term occurs. Example: terms
        // ["photo", "upload"], with "photo" in the title and content and "upload" in the summary,
        // score 10 + 1 + 5 = 16.
        int score = 0;
        foreach (var term in terms)
        {
            if (article.Title.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 10;
            if (article.Summary.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 5;
            if (article.Tags.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 3;
            if (article.Content.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 1;
        }
        return score;
    }

    /// <summary>
    /// Unknown slugs fall back to dashes replaced by spaces and then upper-cased, so
    /// "home-inventory" becomes "HOME INVENTORY".
    /// </summary>
    private static string FormatCategoryName(string slug) => slug switch
    {
        "getting-started" => "Getting Started",
        "asset-management" => "Asset Management",
        "wishlist" => "Wishlist",
        "vision-ai" => "Vision AI",
        "operations" => "Operations Gaming",
        "social" => "Social & Community",
        "marketplace" => "Marketplace",
        "billing" => "Billing & Subscription",
        "account" => "Account & Settings",
        "integrations" => "Integrations & API",
        "troubleshooting" => "Troubleshooting",
        _ => slug.Replace("-", " ").ToUpperInvariant()
    };

    /// <summary>
    /// Values are icon CSS class names. Any slug not listed gets the generic book icon.
    /// </summary>
    private static string GetCategoryIcon(string slug) => slug switch
    {
        "getting-started" => "fas fa-rocket",
        "asset-management" => "fas fa-boxes",
        "wishlist" => "fas fa-heart",
        "vision-ai" => "fas fa-eye",
        "operations" => "fas fa-gamepad",
        "social" => "fas fa-users",
        "marketplace" => "fas fa-store",
        "billing" => "fas fa-credit-card",
        "account" => "fas fa-user-cog",
        "integrations" => "fas fa-plug",
        "troubleshooting" => "fas fa-wrench",
        _ => "fas fa-book"
    };

    /// <summary>
    /// Ranks set the order of the category list and differ from the order of the name table above:
    /// integrations comes before billing. Any slug not listed sorts after all known ones.
    /// </summary>
    private static int GetCategoryOrder(string slug) => slug switch
    {
        "getting-started" => 0,
        "asset-management" => 1,
        "wishlist" => 2,
        "vision-ai" => 3,
        "operations" => 4,
        "social" => 5,
        "marketplace" => 6,
        "integrations" => 7,
        "billing" => 8,
        "account" => 9,
        "troubleshooting" => 10,
        _ => 100
    };

    /// <summary>
    /// CategoryName is derived from the category slug, while Icon is taken from the article itself
    /// rather than from GetCategoryIcon.
    /// </summary>
    private static HelpArticleDto MapToDto(HelpArticle article) => new()
    {
        Id = article.Id,
        Slug = article.Slug,
        Title = article.Title,
        Summary = article.Summary,
        Content = article.Content,
        Category = article.Category,
        CategoryName = FormatCategoryName(article.Category),
        Icon = article.Icon,
        DisplayOrder = article.DisplayOrder,
        ViewCount = article.ViewCount,
        HelpfulCount = article.HelpfulCount,
        NotHelpfulCount = article.NotHelpfulCount
    };
}

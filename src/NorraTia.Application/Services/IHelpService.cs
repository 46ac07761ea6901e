/*
 * Declares help-center article reads and feedback, with articles keyed by slug and category, plus
 * per-user onboarding and walkthrough state.
 */
using NorraTia.Application.DTOs.Media;

namespace NorraTia.Application.Services;

public interface IHelpService
{
    Task<List<HelpArticleDto>> GetAllArticlesAsync(CancellationToken ct = default);
    Task<List<HelpArticleDto>> GetArticlesByCategoryAsync(string category, CancellationToken ct = default);
    /// <summary>
    /// Selects articles by the caller's current path.
    /// </summary>
    Task<List<HelpArticleDto>> GetContextualArticlesAsync(string currentPath, CancellationToken ct = default);
    Task<HelpArticleDto?> GetArticleBySlugAsync(string slug, CancellationToken ct = default);
    Task<List<HelpArticleDto>> SearchArticlesAsync(string query, CancellationToken ct = default);
    Task<List<HelpCategoryDto>> GetCategoriesAsync(CancellationToken ct = default);
    /// <summary>
    /// View counts and helpful votes are recorded against an article's slug.
    /// </summary>
    Task IncrementViewCountAsync(string slug, CancellationToken ct = default);
    Task VoteHelpfulAsync(string slug, bool isHelpful, CancellationToken ct = default);
    /// <summary>
    /// Onboarding progress and step completion are keyed by both user and organization, while
    /// dismiss and restore take only the user.
    /// </summary>
    Task<OnboardingProgressDto> GetOnboardingProgressAsync(Guid userId, Guid organizationId, CancellationToken ct = default);
    Task CompleteOnboardingStepAsync(Guid userId, Guid organizationId, string stepKey, CancellationToken ct = default);
    Task DismissOnboardingAsync(Guid userId, CancellationToken ct = default);
    Task RestoreOnboardingAsync(Guid userId, CancellationToken ct = default);
    /// <summary>
    /// Walkthrough state is tracked per user and walkthrough key.
    /// </summary>
    Task<bool> HasCompletedWalkthroughAsync(Guid userId, string walkthroughKey, CancellationToken ct = default);
    Task CompleteWalkthroughAsync(Guid userId, string walkthroughKey, CancellationToken ct = default);
    Task DismissWalkthroughAsync(Guid userId, string walkthroughKey, CancellationToken ct = default);
}

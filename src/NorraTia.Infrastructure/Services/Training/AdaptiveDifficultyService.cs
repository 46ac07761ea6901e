/*
 * Keeps a learner profile per user and certification, plus per-concept knowledge strengths, and
 * uses them to set question difficulty and choose questions. Most public methods first go through
 * GetOrCreateProfileEntityAsync, which loads the profile or inserts and saves a new one.
 * RecordAnswerAsync updates the profile and, when a category is given, that concept's strength,
 * saves both together, then turns the profile's recommended adjustment into a flow label, a
 * message and a bonus. SelectAdaptiveQuestionsAsync scores candidates against the current
 * difficulty, adjustment and weak concepts, then fills the requested count with a per-difficulty
 * cap. GetConceptsDueForReviewAsync only reads overdue strengths and never touches profiles.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Training;

/// <summary>
/// Adaptive Difficulty Service.
/// 
/// Core principles:
/// 1. Never rely solely on past performance — account for long-term mastery + recent performance
/// 2. Avoid difficulty overwhelm (explicit frustration detection and intervention)
/// 3. Prioritize questions that address weak concepts
/// </summary>
public class AdaptiveDifficultyService : IAdaptiveDifficultyService
{
    /// <summary>
    /// Shared by every method; entity changes are only persisted when a method calls
    /// SaveChangesAsync on it.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AdaptiveDifficultyService> _logger;

    public AdaptiveDifficultyService(
        IApplicationDbContext context,
        ILogger<AdaptiveDifficultyService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Reading a profile can have a side effect: if none exists, one is created and saved before it
    /// is mapped.
    /// </summary>
    public async Task<LearnerProfileDto> GetOrCreateProfileAsync(
        Guid userId,
        Guid? certificationDefinitionId,
        CancellationToken cancellationToken)
    {
        var profile = await GetOrCreateProfileEntityAsync(userId, certificationDefinitionId, cancellationToken);
        return MapToDto(profile);
    }

    /// <summary>
    /// Order matters: the profile is loaded (or created), mutated in memory, the concept strength
    /// is changed, and one save then persists both before the adjustment is read back.
    /// </summary>
    public async Task<AdaptiveAnswerResult> RecordAnswerAsync(
        Guid userId,
        RecordAnswerRequest request,
        CancellationToken cancellationToken)
    {
        var profile = await GetOrCreateProfileEntityAsync(userId, request.CertificationDefinitionId, cancellationToken);

        // Update profile with new answer
        profile.RecordAnswer(request.IsCorrect, request.ResponseTimeSeconds);

        // Update knowledge strength for the specific concept/category
        if (!string.IsNullOrWhiteSpace(request.Category))
        {
            // Skipped for a blank category, so no strength row is ever created with an empty
            // concept code.
            await UpdateKnowledgeStrengthAsync(
                userId, request.Category, request.CertificationDefinitionId,
                request.IsCorrect, request.ResponseTimeSeconds, cancellationToken);
        }

        // A single save covers the profile update and any new or changed strength row.
        await _context.SaveChangesAsync(cancellationToken);

        // Computed from the state that RecordAnswer just changed, so it reflects this answer.
        var adjustment = profile.GetRecommendedAdjustment();
        var flowState = GetFlowState(adjustment);
        // A fresh Random per call; it is only used to pick one message index.
        var random = new Random();

        var result = new AdaptiveAnswerResult
        {
            Success = true,
            RecommendedDifficulty = profile.CurrentDifficultyLevel,
            Adjustment = adjustment,
            FlowState = flowState,
            SkillLevel = profile.OverallSkillLevel,
            RecentAccuracy = profile.RecentAccuracy,
            FrustrationScore = profile.FrustrationScore
        };

        // Add encouraging messages based on state
        if (adjustment == DifficultyAdjustment.Ease)
        {
            result.ShouldShowEncouragement = true;
            // Next(Length) yields an index from 0 to Length - 1, so any of the five messages can
            // be picked.
            result.EncouragementMessage = StruggleMessages[random.Next(StruggleMessages.Length)];
        }
        else if (adjustment == DifficultyAdjustment.Increase)
        {
            result.ShouldShowChallenge = true;
            // Only the Increase case sets a multiplier; Ease and the neutral case leave the
            // result's default.
            result.BonusXpMultiplier = 1.5m;
            result.EncouragementMessage = ChallengeMessages[random.Next(ChallengeMessages.Length)];
        }

        _logger.LogDebug(
            "Adaptive update for user {UserId}: Accuracy={Accuracy:P0}, Skill={Skill:F1}, " +
            "Frustration={Frustration:F1}, Difficulty={Difficulty}, Flow={Flow}",
            userId, profile.RecentAccuracy, profile.OverallSkillLevel,
            profile.FrustrationScore, profile.CurrentDifficultyLevel, flowState);

        return result;
    }

    /// <summary>
    /// Like the other profile readers, this may insert a new profile on first use.
    /// </summary>
    public async Task<QuestionDifficulty> GetRecommendedDifficultyAsync(
        Guid userId,
        Guid? certificationDefinitionId,
        CancellationToken cancellationToken)
    {
        var profile = await GetOrCreateProfileEntityAsync(userId, certificationDefinitionId, cancellationToken);
        return profile.CurrentDifficultyLevel;
    }

    /// <summary>
    /// Returns at most count question ids, ordered by adaptive score when scoring runs.
    /// </summary>
    public async Task<List<Guid>> SelectAdaptiveQuestionsAsync(
        Guid userId,
        Guid certificationDefinitionId,
        List<AdaptiveQuestionCandidate> candidates,
        int count,
        CancellationToken cancellationToken)
    {
        // Returns before the profile lookup, so no profile is created for an empty candidate list.
        if (candidates.Count == 0)
            return new List<Guid>();

        // When there are no more candidates than requested, all of them are returned in input
        // order without scoring.
        if (candidates.Count <= count)
            return candidates.Select(c => c.QuestionId).ToList();

        var profile = await GetOrCreateProfileEntityAsync(userId, certificationDefinitionId, cancellationToken);
        var targetDifficulty = profile.CurrentDifficultyLevel;
        var adjustment = profile.GetRecommendedAdjustment();

        // Get knowledge strengths for this user to identify weak areas
        var knowledgeStrengths = await _context.KnowledgeStrengths
            .Where(ks => ks.UserId == userId && ks.CertificationDefinitionId == certificationDefinitionId
                && ks.DeletedAt == null && ks.StrengthScore < 50)
            .Select(ks => ks.ConceptCode)
            .ToListAsync(cancellationToken);

        // Case-insensitive, so a candidate category matches a concept code regardless of letter
        // case.
        var weakConceptSet = new HashSet<string>(knowledgeStrengths, StringComparer.OrdinalIgnoreCase);

        // Score each candidate based on adaptive fit
        var scored = candidates.Select(c =>
        {
            double score = 0;

            // 1. Difficulty match: Closer to target = higher score
            var difficultyDiff = Math.Abs((int)c.Difficulty - (int)targetDifficulty);
            // Each level of distance from the target costs 30 points: a gap of 0 gives 90, 1 gives
            // 60, 2 gives 30. Example: one level easier, adjustment Ease, weak category and never
            // used gives 60 + 20 + 25 + 10 = 115.
            score += (3 - difficultyDiff) * 30; // Max 90 points for exact match

            // 2. Adaptive adjustment bias
            if (adjustment == DifficultyAdjustment.Ease && c.Difficulty <= targetDifficulty)
                score += 20; // Bonus for easier questions when struggling
            else if (adjustment == DifficultyAdjustment.Increase && c.Difficulty >= targetDifficulty)
                score += 20; // Bonus for harder questions when mastering

            // 3. Knowledge gap bonus: Prioritize questions addressing weak concepts
            if (!string.IsNullOrWhiteSpace(c.Category) && weakConceptSet.Contains(c.Category))
                score += 25; // Significant boost for addressing knowledge gaps

            // 4. Novelty factor: Slightly prefer less-used questions
            if (c.TimesUsed > 0)
            {
                // The TimesUsed check guards this division; the double cast keeps the fraction, so
                // 3 of 5 correct is 0.6 and earns 15, while 1 of 5 (0.2) earns nothing.
                var accuracyForQuestion = (double)c.TimesCorrect / c.TimesUsed;
                // Moderate bonus for questions with partial accuracy (zone of proximal development)
                if (accuracyForQuestion > 0.3 && accuracyForQuestion < 0.8)
                    score += 15;
            }
            else
            {
                // An unused question gets 10, more than a used question whose accuracy falls
                // outside the 0.3 to 0.8 band.
                score += 10; // New questions get a small novelty bonus
            }

            return (c, score);
        })
        .OrderByDescending(x => x.score)
        .ToList();

        // Balanced sampling: Pick from top-scored questions with diversity
        var selected = new List<Guid>();
        // Counts how many picks each difficulty level has received during the first pass.
        var difficultyGroups = new Dictionary<QuestionDifficulty, int>();

        foreach (var (candidate, _) in scored)
        {
            if (selected.Count >= count)
                break;

            // Track difficulty distribution
            difficultyGroups.TryGetValue(candidate.Difficulty, out var groupCount);
            // Half the requested count per difficulty, but at least 1: count 10 allows 5 per
            // level, count 1 allows 1.
            var maxPerGroup = Math.Max(1, count / 2); // Spread across difficulties

            if (groupCount < maxPerGroup || scored.Count <= count)
            {
                selected.Add(candidate.QuestionId);
                difficultyGroups[candidate.Difficulty] = groupCount + 1;
            }
        }

        // Fill remaining slots if needed
        if (selected.Count < count)
        {
            // Second pass takes the best-scoring questions the cap skipped, still in descending
            // score order, until count is reached.
            var remaining = scored
                .Where(x => !selected.Contains(x.c.QuestionId))
                .Select(x => x.c.QuestionId);
            selected.AddRange(remaining.Take(count - selected.Count));
        }

        _logger.LogDebug(
            "Adaptive selection for user {UserId}: Target={Target}, Selected {Count}/{Total} questions, " +
            "WeakConcepts={Weak}",
            userId, targetDifficulty, selected.Count, candidates.Count, knowledgeStrengths.Count);

        return selected;
    }

    /// <summary>
    /// Read-only: no profile is created and nothing is saved.
    /// </summary>
    public async Task<List<AdaptiveKnowledgeStrengthDto>> GetConceptsDueForReviewAsync(
        Guid userId,
        Guid? certificationDefinitionId,
        int maxConcepts,
        CancellationToken cancellationToken)
    {
        var query = _context.KnowledgeStrengths
            .Where(ks => ks.UserId == userId && ks.DeletedAt == null);

        // With no certification id, overdue concepts from every certification are returned
        // together.
        if (certificationDefinitionId.HasValue)
            query = query.Where(ks => ks.CertificationDefinitionId == certificationDefinitionId);

        // Concepts without a scheduled review date are never considered due; weakest first, then
        // earliest due date.
        var strengths = await query
            .Where(ks => ks.NextReviewDue != null && ks.NextReviewDue <= DateTime.UtcNow)
            .OrderBy(ks => ks.StrengthScore) // Weakest concepts first
            .ThenBy(ks => ks.NextReviewDue) // Then most overdue
            .Take(maxConcepts)
            .ToListAsync(cancellationToken);

        // IsDueForReview is always true because the query only returns rows whose review date has
        // passed.
        return strengths.Select(ks => new AdaptiveKnowledgeStrengthDto
        {
            Id = ks.Id,
            ConceptCode = ks.ConceptCode,
            ConceptName = ks.ConceptName,
            StrengthScore = ks.StrengthScore,
            TotalAttempts = ks.TotalAttempts,
            CorrectAttempts = ks.CorrectAttempts,
            NextReviewDue = ks.NextReviewDue,
            IsDueForReview = true
        }).ToList();
    }

    /// <summary>
    /// The profile may be created and saved first, then StartSession changes it and a second save
    /// persists that.
    /// </summary>
    public async Task StartSessionAsync(
        Guid userId,
        Guid? certificationDefinitionId,
        CancellationToken cancellationToken)
    {
        var profile = await GetOrCreateProfileEntityAsync(userId, certificationDefinitionId, cancellationToken);
        profile.StartSession();
        await _context.SaveChangesAsync(cancellationToken);
    }

    // ==================== Private Helpers ====================

    private async Task<LearnerProfile> GetOrCreateProfileEntityAsync(
        Guid userId,
        Guid? certificationDefinitionId,
        CancellationToken cancellationToken)
    {
        // Matches on user, certification id and not soft-deleted, so each certification keeps its
        // own profile.
        var profile = await _context.LearnerProfiles
            .FirstOrDefaultAsync(p => p.UserId == userId
                && p.CertificationDefinitionId == certificationDefinitionId
                && p.DeletedAt == null, cancellationToken);

        if (profile == null)
        {
            // Saved at once so the caller always gets a persisted entity; the caller's later save
            // writes its changes to the same tracked instance.
            profile = LearnerProfile.Create(userId, certificationDefinitionId);
            _context.LearnerProfiles.Add(profile);
            await _context.SaveChangesAsync(cancellationToken);
        }

        return profile;
    }

    private async Task UpdateKnowledgeStrengthAsync(
        Guid userId,
        string conceptCode,
        Guid? certificationDefinitionId,
        bool correct,
        decimal responseTimeSeconds,
        CancellationToken cancellationToken)
    {
        // Looks up one strength row per user, concept code and certification, ignoring
        // soft-deleted rows.
        var strength = await _context.KnowledgeStrengths
            .FirstOrDefaultAsync(ks => ks.UserId == userId
                && ks.ConceptCode == conceptCode
                && ks.CertificationDefinitionId == certificationDefinitionId
                && ks.DeletedAt == null, cancellationToken);

        if (strength == null)
        {
            // The concept code is passed as both the code and the display name, since no separate
            // name is known here.
            strength = KnowledgeStrength.Create(userId, conceptCode, conceptCode, certificationDefinitionId);
            _context.KnowledgeStrengths.Add(strength);
        }

        // Not saved here; the caller's SaveChangesAsync persists the new or updated row.
        strength.RecordAttempt(correct, responseTimeSeconds, -1);
    }

    /// <summary>
    /// Enums become strings, and the flow state comes from the same adjustment value that is
    /// returned in the DTO.
    /// </summary>
    private static LearnerProfileDto MapToDto(LearnerProfile profile)
    {
        var adjustment = profile.GetRecommendedAdjustment();

        return new LearnerProfileDto
        {
            Id = profile.Id,
            UserId = profile.UserId,
            CertificationDefinitionId = profile.CertificationDefinitionId,
            OverallSkillLevel = profile.OverallSkillLevel,
            RecentAccuracy = profile.RecentAccuracy,
            AverageResponseTimeSeconds = profile.AverageResponseTimeSeconds,
            PreferredPace = profile.PreferredPace.ToString(),
            PreferredStyle = profile.PreferredStyle.ToString(),
            ConsecutiveCorrect = profile.ConsecutiveCorrect,
            ConsecutiveWrong = profile.ConsecutiveWrong,
            FrustrationScore = profile.FrustrationScore,
            QuestionsThisSession = profile.QuestionsThisSession,
            CorrectThisSession = profile.CorrectThisSession,
            TotalQuestionsAnswered = profile.TotalQuestionsAnswered,
            TotalCorrectAnswers = profile.TotalCorrectAnswers,
            CurrentDifficultyLevel = profile.CurrentDifficultyLevel.ToString(),
            RecommendedAdjustment = adjustment.ToString(),
            FlowState = GetFlowState(adjustment)
        };
    }

    /// <summary>
    /// Anything other than Ease or Increase, including any added adjustment value, maps to InFlow.
    /// </summary>
    private static string GetFlowState(DifficultyAdjustment adjustment) => adjustment switch
    {
        DifficultyAdjustment.Ease => "Struggling",
        DifficultyAdjustment.Increase => "Mastering",
        _ => "InFlow"
    };

    /// <summary>
    /// Chosen at random when the adjustment is Ease.
    /// </summary>
    private static readonly string[] StruggleMessages =
    [
        "Take your time — every expert was once a beginner.",
        "Let's slow down and review the fundamentals.",
        "Don't worry, this topic trips up a lot of people. Let's try an easier one.",
        "You're building a strong foundation — keep going!",
        "Let's circle back to some basics before moving forward."
    ];

    /// <summary>
    /// Chosen at random when the adjustment is Increase.
    /// </summary>
    private static readonly string[] ChallengeMessages =
    [
        "You're on fire! Ready for a tougher challenge?",
        "Outstanding work! Let's see how you handle expert-level questions.",
        "You're crushing it — time to level up!",
        "Impressive streak! Here's a harder one to keep you sharp."
    ];
}

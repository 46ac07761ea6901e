/*
 * Scores how much a learner is struggling from the stored learner profile, then picks one
 * intervention with a canned message. DetectAsync loads the profile and adds a fixed weight for
 * each threshold it crosses, giving a severity between 0 and 1 and a named pattern for each hit.
 * DetermineIntervention then maps that severity and the raw counters to an intervention tier. A
 * static, process-wide dictionary keeps a timestamp per user and intervention type. Only
 * AcknowledgeInterventionAsync writes it and DetectAsync reads it, so a cooldown starts only once
 * the caller acknowledges an intervention. Weak concepts come from one knowledge-strength query
 * shared by DetectAsync and GetHistoryAsync.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Training;

/// <summary>
/// Detects learner frustration and struggling patterns by analyzing session behavior.
/// Uses a severity scoring system combined with frustration detection thresholds.
/// </summary>
public class StruggleDetectionService : IStruggleDetectionService
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<StruggleDetectionService> _logger;

    // Minimum minutes before the same intervention type is offered again
    private const int CooldownMinutes = 3;

    // Thresholds for pattern detection
    private const int ConsecutiveWrongThreshold = 3;
    /// <summary>
    /// Frustration bands are checked from the top down, so a score lands in exactly one band: 75
    /// and up is severe, 50 to below 75 moderate, 30 to below 50 mild, and under 30 adds nothing.
    /// </summary>
    private const decimal FrustrationMildThreshold = 30m;
    private const decimal FrustrationModerateThreshold = 50m;
    private const decimal FrustrationSevereThreshold = 75m;
    /// <summary>
    /// Accuracy limits are fractions, so RecentAccuracy is compared as 0.25 rather than 25.
    /// </summary>
    private const decimal AccuracyCriticalThreshold = 0.30m;
    private const decimal AccuracyLowThreshold = 0.50m;
    /// <summary>
    /// The same question count drives both the SessionFatigue pattern and the choice between a
    /// break and easier questions in the severe tier.
    /// </summary>
    private const int SessionFatigueThreshold = 25;
    private const decimal SlowResponseThreshold = 30m; // seconds

    // Track cooldowns in memory to prevent intervention spam
    private static readonly ConcurrentDictionary<string, DateTime> InterventionCooldowns = new();

    // Friendly messages for different intervention types
    private static readonly string[] EncouragementMessages =
    [
        "Everyone hits a tough spot — you're still learning and that's what matters!",
        "This is a tricky area. Take a moment and think it through.",
        "Remember, the best engineers review their mistakes to get better.",
        "You've got this — let's slow down and work through it together."
    ];

    private static readonly string[] BreakMessages =
    [
        "You've been working hard! A short break can help things click when you come back.",
        "Even seasoned railroaders take breaks. Step away for a few minutes and come back fresh.",
        "Your brain does great work while resting. How about a 5-minute break?",
        "Time for a water break! You'll be sharper when you return."
    ];

    private static readonly string[] ReviewMessages =
    [
        "Let's revisit some fundamentals — a solid foundation makes everything easier.",
        "Some of the basics might need a refresher. Let's circle back before pushing forward.",
        "Reviewing earlier material isn't going backwards — it's building strength."
    ];

    private static readonly string[] TopicChangeMessages =
    [
        "Let's try a different topic area for a change of pace.",
        "Switching topics can give your brain a fresh perspective.",
        "A different subject might be just what you need right now."
    ];

    private static readonly string[] CarlTriggerMessages =
    [
        "Conductor Carl here! Looks like you could use a hand. Let me help you think through this.",
        "Hey there! I noticed this section is tricky. Let's work through it together.",
        "Carl here — don't worry, I've seen lots of folks work through this. Let me give you a hint."
    ];

    public StruggleDetectionService(
        IApplicationDbContext context,
        ILogger<StruggleDetectionService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<StruggleDetectionResult> DetectAsync(
        Guid userId,
        Guid? certificationDefinitionId = null,
        CancellationToken cancellationToken = default)
    {
        // The certification filter is an exact match, so a null certificationDefinitionId finds
        // only a profile stored with a null certification, whereas GetWeakConceptsAsync treats
        // null as every certification.
        var profile = await _context.LearnerProfiles
            .FirstOrDefaultAsync(p => p.UserId == userId
                && p.CertificationDefinitionId == certificationDefinitionId
                && p.DeletedAt == null, cancellationToken);

        if (profile is null)
        {
            return StruggleDetectionResult.NoStruggle();
        }

        // --- Severity scoring ---
        var patterns = new List<string>();
        // Each detector adds a fixed weight and records a "Name:value" pattern; the tier choice
        // later reads both the total and, for accuracy, the pattern prefixes.
        var severity = 0m;

        // Consecutive wrong streak
        if (profile.ConsecutiveWrong >= ConsecutiveWrongThreshold)
        {
            patterns.Add($"ConsecutiveWrong:{profile.ConsecutiveWrong}");
            // The streak weight grows by 0.15 per wrong answer but stops at six, so a streak of 3
            // adds 0.45 and any streak of 6 or more adds 0.90; a streak alone therefore always
            // reaches at least the mild tier.
            severity += 0.15m * Math.Min(profile.ConsecutiveWrong, 6);
        }

        // Frustration score
        if (profile.FrustrationScore >= FrustrationSevereThreshold)
        {
            // Only the highest matching band counts: a score of 80 records "HighFrustration:80"
            // and adds 0.35 alone.
            patterns.Add($"HighFrustration:{profile.FrustrationScore:F0}");
            severity += 0.35m;
        }
        else if (profile.FrustrationScore >= FrustrationModerateThreshold)
        {
            patterns.Add($"ModerateFrustration:{profile.FrustrationScore:F0}");
            severity += 0.20m;
        }
        else if (profile.FrustrationScore >= FrustrationMildThreshold)
        {
            patterns.Add($"MildFrustration:{profile.FrustrationScore:F0}");
            severity += 0.10m;
        }

        // Low accuracy
        if (profile.RecentAccuracy > 0 && profile.RecentAccuracy < AccuracyCriticalThreshold)
        {
            // An accuracy of exactly 0 matches neither branch and adds nothing; 0.25 adds 0.30 as
            // critical, 0.45 adds 0.15 as low.
            patterns.Add($"CriticalAccuracy:{profile.RecentAccuracy:P0}");
            severity += 0.30m;
        }
        else if (profile.RecentAccuracy > 0 && profile.RecentAccuracy < AccuracyLowThreshold)
        {
            patterns.Add($"LowAccuracy:{profile.RecentAccuracy:P0}");
            severity += 0.15m;
        }

        // Session fatigue — many questions answered in this session
        if (profile.QuestionsThisSession >= SessionFatigueThreshold)
        {
            patterns.Add($"SessionFatigue:{profile.QuestionsThisSession}questions");
            severity += 0.15m;
        }

        // Extremely slow responses suggest struggling individual engagement
        if (profile.AverageResponseTimeSeconds >= SlowResponseThreshold
            && profile.TotalQuestionsAnswered > 3)
        {
            // The slow-response rule needs more than three answered questions in total, so an
            // average built from one to three answers is ignored.
            patterns.Add($"SlowResponse:{profile.AverageResponseTimeSeconds:F1}s");
            severity += 0.10m;
        }

        // Cap at 1.0
        severity = Math.Min(severity, 1.0m);

        // No significant struggle detected
        if (patterns.Count == 0 || severity < 0.10m)
        {
            // Example: a streak of 4 (0.60) plus frustration 55 (0.20) gives 0.80; a streak of 6
            // (0.90) plus severe frustration (0.35) is capped to 1.0 above.
            return StruggleDetectionResult.NoStruggle();
        }

        // Get weak concepts from knowledge strengths
        var weakConcepts = await GetWeakConceptsAsync(userId, certificationDefinitionId, cancellationToken);

        // Determine the best intervention type based on severity and pattern combination
        var (interventionType, message) = DetermineIntervention(severity, patterns, profile.ConsecutiveWrong, profile.FrustrationScore, profile.QuestionsThisSession);

        // Check cooldown — don't spam the same intervention type
        if (IsOnCooldown(userId, interventionType))
        {
            // Downgrade to a simpler intervention or return no struggle
            if (interventionType > StruggleInterventionType.Encouragement)
            {
                // The downgrade relies on the enum's numeric order: any type after Encouragement
                // becomes Encouragement with a fresh random message, while Encouragement itself on
                // cooldown ends detection with no struggle. Severity and patterns are reported
                // unchanged.
                interventionType = StruggleInterventionType.Encouragement;
                message = PickRandom(EncouragementMessages);
            }
            else
            {
                return StruggleDetectionResult.NoStruggle();
            }
        }

        // ShouldTriggerConductorCarl follows the final type, so a TriggerConductorCarl choice
        // downgraded by the cooldown no longer sets it. Context lists at most the three weakest of
        // the up to five concepts returned.
        var result = new StruggleDetectionResult
        {
            IsStruggling = true,
            InterventionType = interventionType,
            Message = message,
            Severity = severity,
            TriggerPatterns = patterns,
            FrustrationScore = profile.FrustrationScore,
            RecentAccuracy = profile.RecentAccuracy,
            ConsecutiveWrong = profile.ConsecutiveWrong,
            ShouldTriggerConductorCarl = interventionType == StruggleInterventionType.TriggerConductorCarl,
            SuggestedReviewConcepts = weakConcepts,
            Context = weakConcepts.Count > 0
                ? "Weak areas: " + string.Join(", ", weakConcepts.Take(3))
                : null
        };

        _logger.LogInformation(
            "Struggle detected for user {UserId}: Severity={Severity:F2}, Intervention={Intervention}, Patterns=[{Patterns}], WeakConcepts={WeakCount}",
            userId, severity, interventionType, string.Join(", ", patterns), weakConcepts.Count);

        return result;
    }

    public Task AcknowledgeInterventionAsync(
        Guid userId,
        StruggleInterventionType interventionType,
        CancellationToken cancellationToken = default)
    {
        var key = CooldownKey(userId, interventionType);
        // The indexer overwrites any earlier time for the same user and type, so each
        // acknowledgement restarts that type's cooldown window; the method does no I/O and
        // completes synchronously.
        InterventionCooldowns[key] = DateTime.UtcNow;

        _logger.LogDebug("Intervention acknowledged for user {UserId}: {Type}", userId, interventionType);
        return Task.CompletedTask;
    }

    public async Task<StruggleHistorySummary> GetHistoryAsync(
        Guid userId,
        Guid? certificationDefinitionId = null,
        CancellationToken cancellationToken = default)
    {
        // A missing profile is not an error here: frustration and streak fall back to zero while
        // weak concepts are still queried.
        var profile = await _context.LearnerProfiles
            .FirstOrDefaultAsync(p => p.UserId == userId
                && p.CertificationDefinitionId == certificationDefinitionId
                && p.DeletedAt == null, cancellationToken);

        var weakConcepts = await GetWeakConceptsAsync(userId, certificationDefinitionId, cancellationToken);

        return new StruggleHistorySummary
        {
            CurrentFrustrationScore = profile?.FrustrationScore ?? 0m,
            CurrentConsecutiveWrong = profile?.ConsecutiveWrong ?? 0,
            WeakConcepts = weakConcepts,
            MostCommonIntervention = StruggleInterventionType.None
        };
    }

    /// <summary>
    /// Determine the most appropriate intervention based on severity level and specific patterns detected.
    /// Escalates based on combination of factors.
    /// </summary>
    private (StruggleInterventionType type, string message) DetermineIntervention(
        decimal severity,
        List<string> patterns,
        int consecutiveWrong,
        decimal frustrationScore,
        int questionsThisSession)
    {
        // Severe struggle: recommend a break or easier questions
        if (severity >= 0.8m || frustrationScore >= FrustrationSevereThreshold)
        {
            // The severe check runs first and also fires on frustration of 75 or more by itself,
            // even when the summed severity is only 0.35 from that band alone.
            if (questionsThisSession >= SessionFatigueThreshold)
            {
                return (StruggleInterventionType.SuggestBreak, PickRandom(BreakMessages));
            }

            return (StruggleInterventionType.ReduceDifficulty,
                "Let's dial it back a bit — easier questions will help build your confidence.");
        }

        // Moderate struggle: Conductor Carl, review suggestion or topic change
        if (severity >= 0.6m)
        {
            // The moderate tier needs a streak of at least 4 for TriggerConductorCarl, one more
            // than the mild tier, so a streak of 3 falls through to review or topic change.
            if (consecutiveWrong >= ConsecutiveWrongThreshold + 1)
            {
                return (StruggleInterventionType.TriggerConductorCarl, PickRandom(CarlTriggerMessages));
            }

            // This reads the pattern prefixes written by DetectAsync, so renaming those patterns
            // changes which intervention is chosen.
            if (patterns.Any(p => p.StartsWith("LowAccuracy") || p.StartsWith("CriticalAccuracy")))
            {
                return (StruggleInterventionType.ReviewBasics, PickRandom(ReviewMessages));
            }

            return (StruggleInterventionType.TopicChange, PickRandom(TopicChangeMessages));
        }

        // Mild struggle: Conductor Carl or encouragement
        if (severity >= 0.35m)
        {
            // Example: a streak of 3 alone scores 0.45 and lands here, returning
            // TriggerConductorCarl.
            if (consecutiveWrong >= ConsecutiveWrongThreshold)
            {
                return (StruggleInterventionType.TriggerConductorCarl, PickRandom(CarlTriggerMessages));
            }

            // Mild severity without a streak of 3 gets encouragement, and severities below 0.35
            // fall through to the same result.
            return (StruggleInterventionType.Encouragement, PickRandom(EncouragementMessages));
        }

        // Base mild struggle
        return (StruggleInterventionType.Encouragement, PickRandom(EncouragementMessages));
    }

    /// <summary>
    /// Get concepts where the learner has low mastery — areas needing review.
    /// </summary>
    private async Task<List<string>> GetWeakConceptsAsync(
        Guid userId,
        Guid? certificationDefinitionId,
        CancellationToken cancellationToken)
    {
        // Scores under 40 count as weak, sorted weakest first and cut to five names; with a null
        // certificationDefinitionId the certification filter drops out and strengths from every
        // certification are included. An empty list comes back when none match.
        return await _context.KnowledgeStrengths
            .Where(ks => ks.UserId == userId
                && (certificationDefinitionId == null || ks.CertificationDefinitionId == certificationDefinitionId)
                && ks.DeletedAt == null
                && ks.StrengthScore < 40m)
            .OrderBy(ks => ks.StrengthScore)
            .Take(5)
            .Select(ks => ks.ConceptName)
            .ToListAsync(cancellationToken);
    }

    private static bool IsOnCooldown(Guid userId, StruggleInterventionType interventionType)
    {
        var key = CooldownKey(userId, interventionType);
        if (InterventionCooldowns.TryGetValue(key, out var lastTime))
        {
            // A cooldown lasts three minutes from the last acknowledgement; a type never
            // acknowledged for this user is never on cooldown.
            return (DateTime.UtcNow - lastTime).TotalMinutes < CooldownMinutes;
        }
        return false;
    }

    /// <summary>
    /// Keys combine user and intervention type, so each type has its own cooldown per user.
    /// </summary>
    private static string CooldownKey(Guid userId, StruggleInterventionType type) =>
        $"{userId}:{type}";

    /// <summary>
    /// Random.Shared can be used from concurrent calls; Next(Length) yields an index from 0 to
    /// Length - 1, so each array needs at least one message.
    /// </summary>
    private static string PickRandom(string[] messages) =>
        messages[Random.Shared.Next(messages.Length)];
}

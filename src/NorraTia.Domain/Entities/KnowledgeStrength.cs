/*
 * Tracks one user's mastery of one concept: a 0 to 100 strength score, attempt counts, a smoothed
 * response time and an SM-2 review schedule. RecordAttempt is the single mutating entry point. It
 * increments the counters first, then updates the average, the score and the next review date in
 * that order. IsDueForReview reads the resulting NextReviewDue.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks knowledge strength per concept for adaptive learning algorithms
/// </summary>
public class KnowledgeStrength : BaseEntity
{
    public Guid UserId { get; private set; }
    public string ConceptCode { get; private set; } = string.Empty;
    public string ConceptName { get; private set; } = string.Empty;
    public Guid? CertificationDefinitionId { get; private set; }
    public decimal StrengthScore { get; private set; }
    public int TotalAttempts { get; private set; }
    public int CorrectAttempts { get; private set; }
    public decimal AverageResponseTimeSeconds { get; private set; }
    public DateTime? LastReviewedAt { get; private set; }
    public DateTime? NextReviewDue { get; private set; }
    
    // SM-2 Algorithm Fields
    public int IntervalDays { get; private set; }
    public decimal EaseFactor { get; private set; }
    public int RepetitionCount { get; private set; }

    private KnowledgeStrength() { }

    /// <summary>
    /// Starts at strength 50, interval 1 and ease 2.5 with NextReviewDue unset, so IsDueForReview
    /// stays false until the first attempt.
    /// </summary>
    public static KnowledgeStrength Create(Guid userId, string conceptCode, string conceptName, Guid? certificationDefinitionId = null)
    {
        return new KnowledgeStrength
        {
            UserId = userId,
            ConceptCode = conceptCode,
            ConceptName = conceptName,
            CertificationDefinitionId = certificationDefinitionId,
            StrengthScore = 50.00M,
            TotalAttempts = 0,
            CorrectAttempts = 0,
            AverageResponseTimeSeconds = 0,
            IntervalDays = 1,
            EaseFactor = 2.50M,
            RepetitionCount = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void RecordAttempt(bool correct, decimal responseTimeSeconds, int quality = -1)
    {
        TotalAttempts++;
        LastReviewedAt = DateTime.UtcNow;
        
        if (correct)
            CorrectAttempts++;

        // These run after the counters are incremented, so the first attempt sees TotalAttempts of
        // 1 and the accuracy includes the current answer.
        UpdateAverageResponseTime(responseTimeSeconds);
        UpdateStrengthScore(correct);
        
        // If quality isn't explicitly provided, map correct/incorrect to 4/1
        if (quality < 0)
        {
            // An explicit quality is used as given, even when it disagrees with the correct flag.
            quality = correct ? 4 : 1; 
        }

        CalculateNextReview(quality);
        UpdatedAt = DateTime.UtcNow;
    }

    public bool IsDueForReview()
    {
        return NextReviewDue.HasValue && DateTime.UtcNow >= NextReviewDue.Value;
    }

    private void UpdateStrengthScore(bool correct)
    {
        decimal adjustment = correct ? 5.0M : -8.0M;

        // Always true here, because RecordAttempt has already incremented TotalAttempts.
        if (TotalAttempts > 0)
        {
            decimal accuracy = (decimal)CorrectAttempts / TotalAttempts;
            // With 9 of 10 correct (0.9), a correct answer adds 3 instead of 5; with 1 of 5
            // correct (0.2), a wrong answer subtracts 5 instead of 8.
            if (accuracy > 0.8M && correct) adjustment = 3.0M;
            if (accuracy < 0.4M && !correct) adjustment = -5.0M;
        }

        StrengthScore = Math.Clamp(StrengthScore + adjustment, 0, 100);
    }

    private void UpdateAverageResponseTime(decimal responseTimeSeconds)
    {
        if (TotalAttempts <= 1)
        {
            AverageResponseTimeSeconds = responseTimeSeconds;
        }
        else
        {
            decimal alpha = 0.3M;
            // Exponential smoothing weights the newest time at 30%: an average of 10 and a new
            // time of 20 give 7 + 6 = 13.
            AverageResponseTimeSeconds = (AverageResponseTimeSeconds * (1 - alpha)) + (responseTimeSeconds * alpha);
        }
    }

    private void CalculateNextReview(int quality)
    {
        quality = Math.Clamp(quality, 0, 5);

        if (quality >= 3)
        {
            RepetitionCount++;
            
            // Successive passes give intervals of 1, 6 and then round(6 × 2.5) = 15 at the default
            // ease, capped at 365. The ease used is the value from before this review's update.
            IntervalDays = RepetitionCount switch
            {
                1 => 1,
                2 => 6,
                _ => Math.Min(365, (int)Math.Round(IntervalDays * EaseFactor))
            };
        }
        else
        {
            RepetitionCount = 0;
            IntervalDays = 1;
        }

        // Quality 5 adds 0.1, 4 leaves ease unchanged, and 3 gives 0.1 − 2 × 0.12 = −0.14. Quality
        // 1 gives 0.1 − 4 × 0.16 = −0.54, and the result never drops below 1.3.
        EaseFactor = Math.Max(1.3M, EaseFactor + (0.1M - (5 - quality) * (0.08M + (5 - quality) * 0.02M)));
        
        NextReviewDue = DateTime.UtcNow.AddDays(IntervalDays);
    }
}

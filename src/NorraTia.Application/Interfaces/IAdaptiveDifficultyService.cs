/*
 * Each method is scoped to a user. Most accept an optional certification definition id, but
 * SelectAdaptiveQuestionsAsync requires one.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for SM-2 spaced repetition learning and adaptive difficulty adjustment.
/// Tracks per-user knowledge strength per concept and recommends optimal question difficulty.
/// </summary>
public interface IAdaptiveDifficultyService
{
    Task<LearnerProfileDto> GetOrCreateProfileAsync(
        Guid userId,
        Guid? certificationDefinitionId = null,
        CancellationToken cancellationToken = default);

    Task<AdaptiveAnswerResult> RecordAnswerAsync(
        Guid userId,
        RecordAnswerRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is a QuestionDifficulty value from the Domain.Enums namespace.
    /// </summary>
    Task<QuestionDifficulty> GetRecommendedDifficultyAsync(
        Guid userId,
        Guid? certificationDefinitionId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller supplies the candidate list and a requested count, and gets back question ids as
    /// a list of Guid.
    /// </summary>
    Task<List<Guid>> SelectAdaptiveQuestionsAsync(
        Guid userId,
        Guid certificationDefinitionId,
        List<AdaptiveQuestionCandidate> candidates,
        int count,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// maxConcepts bounds the returned list and defaults to 10.
    /// </summary>
    Task<List<AdaptiveKnowledgeStrengthDto>> GetConceptsDueForReviewAsync(
        Guid userId,
        Guid? certificationDefinitionId = null,
        int maxConcepts = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns only a Task with no result value.
    /// </summary>
    Task StartSessionAsync(
        Guid userId,
        Guid? certificationDefinitionId = null,
        CancellationToken cancellationToken = default);
}






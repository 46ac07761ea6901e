/*
 * Creates a training challenge, optionally against an opponent, from randomly drawn question-bank
 * items. The handler requires an authenticated user and a tenant, rejects challenging oneself and
 * question counts outside 3 to 10, and draws that many active questions, optionally from one
 * certification definition. The questions are snapshotted as a JSON array of ChallengeQuestionDto
 * and stored on a new TrainingChallenge. Outcomes are reported through CreateChallengeResult
 * rather than exceptions.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Commands.Training;

public class CreateChallengeCommand : ICommand<CreateChallengeResult>
{
    public Guid? OpponentId { get; set; }
    public Guid? CertificationDefinitionId { get; set; }
    /// <summary>
    /// Defaults to 5, and the handler accepts only values from 3 to 10 inclusive.
    /// </summary>
    public int QuestionCount { get; set; } = 5;
    public int TimeLimitSeconds { get; set; } = 30;
}

public class CreateChallengeResult
{
    public bool Success { get; set; }
    public Guid ChallengeId { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateChallengeCommandHandler : ICommandHandler<CreateChallengeCommand, CreateChallengeResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public CreateChallengeCommandHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<CreateChallengeResult> HandleAsync(CreateChallengeCommand command, CancellationToken ct = default)
    {
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
            return new CreateChallengeResult { Success = false, ErrorMessage = "User not authenticated." };

        // The tenant comes from the context rather than the command, so the challenge is always
        // created in the caller's current organization.
        var orgId = _context.CurrentTenantId ?? Guid.Empty;
        if (orgId == Guid.Empty)
            return new CreateChallengeResult { Success = false, ErrorMessage = "No organization context." };

        // A null OpponentId skips this check and creates the challenge with no opponent.
        if (command.OpponentId.HasValue && command.OpponentId.Value == userId)
            return new CreateChallengeResult { Success = false, ErrorMessage = "You cannot challenge yourself." };

        // Bounds are inclusive: 2 or 11 is rejected, 3 and 10 are accepted.
        if (command.QuestionCount < 3 || command.QuestionCount > 10)
            return new CreateChallengeResult { Success = false, ErrorMessage = "Question count must be between 3 and 10." };

        // Select random questions from the question bank
        var questions = await SelectChallengeQuestionsAsync(
            command.CertificationDefinitionId, command.QuestionCount, ct);

        // Take returns fewer rows only when the filtered bank is smaller; with 4 active questions
        // and QuestionCount 5 this fails and nothing is saved.
        if (questions.Count < command.QuestionCount)
            return new CreateChallengeResult { Success = false, ErrorMessage = "Not enough questions available for this challenge." };

        // Serialize question data into ChallengeDataJson
        var challengeData = JsonSerializer.Serialize(questions.Select(q => new ChallengeQuestionDto
        {
            QuestionId = q.Id,
            QuestionText = q.QuestionText,
            QuestionType = q.QuestionType.ToString(),
            OptionsJson = q.OptionsJson,
            CorrectAnswerJson = q.CorrectAnswerJson,
            Difficulty = q.Difficulty.ToString()
        }));

        var challenge = TrainingChallenge.Create(
            orgId, userId, command.OpponentId, command.CertificationDefinitionId,
            command.QuestionCount, command.TimeLimitSeconds, challengeData);

        _context.TrainingChallenges.Add(challenge);
        await _context.SaveChangesAsync(ct);

        return new CreateChallengeResult { Success = true, ChallengeId = challenge.Id };
    }

    /// <summary>
    /// Selects random questions from the question bank for a challenge.
    /// </summary>
    private async Task<List<CertificationQuestionBank>> SelectChallengeQuestionsAsync(
        Guid? certificationDefinitionId, int count, CancellationToken ct)
    {
        // Inactive bank entries are never drawn.
        var query = _context.CertificationQuestionBanks.Where(q => q.IsActive);

        if (certificationDefinitionId.HasValue)
            query = query.Where(q => q.CertificationDefinitionId == certificationDefinitionId.Value);

        // Ordering by a fresh Guid.NewGuid() shuffles the matching rows, so Take(count) yields a
        // different random subset on each call.
        return await query.OrderBy(q => Guid.NewGuid()).Take(count).ToListAsync(ct);
    }
}

/// <summary>
/// Shape of each element in the ChallengeDataJson array; JsonSerializer's default settings keep
/// these property names as written.
/// </summary>
public class ChallengeQuestionDto
{
    public Guid QuestionId { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public string QuestionType { get; set; } = string.Empty;
    public string? OptionsJson { get; set; }
    public string? CorrectAnswerJson { get; set; }
    public string? Difficulty { get; set; }
}

/*
 * Carries the parameterless request and the response shapes for a user's daily training summary.
 * The response holds streak and milestone figures, progress toward a ten-minute goal, today's
 * stats, a resume link and recommended modules. IsGoalComplete is derived from the minutes
 * completed.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// The request has no parameters, so anything user-specific must come from the handler's context.
/// </summary>
public class GetDailyTrainingDataQuery : IQuery<DailyTrainingDataDto> { }

public class DailyTrainingDataDto
{
    // Streak
    public int CurrentStreak { get; set; }
    public bool IsActiveToday { get; set; }
    public int DaysToMilestone { get; set; }
    public int NextMilestone { get; set; }

    // Daily goal progress
    public int MinutesCompleted { get; set; }
    public int DailyGoalMinutes { get; set; } = 10; // Fixed 10-minute daily goal

    // Today's session stats
    public int TodayXp { get; set; }
    public int ModulesCompletedToday { get; set; }
    public int QuestionsCorrect { get; set; }
    public int TodayAccuracy { get; set; }

    // Resume point
    public string? CurrentModuleName { get; set; }
    /// <summary>
    /// Defaults to the certifications list when there is no module to resume.
    /// </summary>
    public string ContinueUrl { get; set; } = "/app/training/certifications";

    // Recommended modules
    public List<RecommendedModuleDto> RecommendedModules { get; set; } = new();

    // Computed
    public bool IsGoalComplete => MinutesCompleted >= DailyGoalMinutes;
}

public class RecommendedModuleDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Each module shows a book icon unless another icon is assigned.
    /// </summary>
    public string Icon { get; set; } = "📚";
    public string CertificationCode { get; set; } = "";
    public Guid? CertificateId { get; set; }
    public int DurationMinutes { get; set; }
    public int XpReward { get; set; }
}

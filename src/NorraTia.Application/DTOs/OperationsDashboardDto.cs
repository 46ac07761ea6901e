/*
 * Holds one user's dashboard snapshot: their operations profile, counts of layouts, industries,
 * trains and achievements, and whether today's puzzle is done.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs;

public class OperationsDashboardDto
{
    public UserOperationsProfileDto UserProfile { get; set; } = null!;
    public int LayoutCount { get; set; }
    public int IndustryCount { get; set; }
    public int TrainCount { get; set; }
    public int AchievementCount { get; set; }
    public bool TodaysPuzzleCompleted { get; set; }
}

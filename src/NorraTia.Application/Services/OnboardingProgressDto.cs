/*
 * Carries one user's onboarding state: per-step completion flags keyed by string, plus dismissal
 * and completion flags and an optional completion time.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

public class OnboardingProgressDto
{
    public Guid UserId { get; set; }
    public Dictionary<string, bool> CompletedSteps { get; set; } = new();
    public bool IsDismissed { get; set; }
    public bool IsCompleted { get; set; }
    public DateTime? CompletedAt { get; set; }
}

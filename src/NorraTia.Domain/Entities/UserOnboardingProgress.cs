/*
 * Keeps one user's onboarding checklist for an organization, with completed steps held as a JSON
 * object mapping step keys to true. CompleteStep and IsStepCompleted each parse that string, so
 * the stored JSON must stay a flat string-to-boolean object. Dismissal and overall completion are
 * separate flags, set independently of the steps.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks user's onboarding checklist completion per organization.
/// </summary>
public class UserOnboardingProgress : BaseEntity
{
    public Guid UserId { get; private set; }
    public Guid OrganizationId { get; set; }

    // JSON string storing completed step keys: {"add_assets": true, "register_barcode": true}
    public string CompletedSteps { get; private set; } = "{}";

    public bool IsDismissed { get; private set; }
    public DateTime? CompletedAt { get; private set; }

    private UserOnboardingProgress() { } // EF Core constructor

    public static UserOnboardingProgress Create(Guid userId, Guid organizationId) =>
        new UserOnboardingProgress
        {
            UserId = userId,
            OrganizationId = organizationId,
            CompletedSteps = "{}",
            IsDismissed = false,
            CreatedAt = DateTime.UtcNow
        };

    /// <summary>
    /// Reads, modifies and rewrites the JSON. Repeating a key just sets it to true again, and keys
    /// are case-sensitive, so "Add_Assets" and "add_assets" count as separate steps.
    /// </summary>
    public void CompleteStep(string stepKey)
    {
        var steps = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, bool>>(CompletedSteps)
            ?? new Dictionary<string, bool>();
        steps[stepKey] = true;
        CompletedSteps = System.Text.Json.JsonSerializer.Serialize(steps);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A missing key and a key stored as false both return false.
    /// </summary>
    public bool IsStepCompleted(string stepKey)
    {
        var steps = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, bool>>(CompletedSteps)
            ?? new Dictionary<string, bool>();
        return steps.TryGetValue(stepKey, out var completed) && completed;
    }

    /// <summary>
    /// Sets only CompletedAt; it neither checks nor changes CompletedSteps.
    /// </summary>
    public void MarkAllCompleted()
    {
        CompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Dismiss()
    {
        IsDismissed = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Restore()
    {
        IsDismissed = false;
        UpdatedAt = DateTime.UtcNow;
    }
}

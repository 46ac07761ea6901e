/*
 * Holds one organization's automated moderation rule: how content is detected, what action
 * follows, who is exempt, and running hit statistics. Create builds an active rule, and the Set
 * methods then fill in detection, action, severity and exemption details, each stamping UpdatedAt.
 * RecordTrigger is fed the verdict on each firing and keeps the counters and the Accuracy
 * percentage in step. Exemption lists are stored as JSON array text, written by SetExemptions and
 * read back by GetExemptRoles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Moderation;

/// <summary>
/// Automated moderation rules for content filtering.
/// Supports model-based detection, pattern matching, and behavioral analysis.
/// </summary>
public class AutoModerationRule : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    // Rule identification
    public string RuleName { get; private set; } = string.Empty;
    public string RuleCategory { get; private set; } = string.Empty; // Profanity, Harassment, Spam, Violence, Adult, Scam

    // Rule status
    public bool IsActive { get; private set; }
    public bool IsGlobal { get; private set; }

    // Detection criteria
    public string DetectionType { get; private set; } = string.Empty; // Regex, AIModel, KeywordList, BehavioralPattern
    public string? TriggerPattern { get; private set; }
    public string? AIModelName { get; private set; }
    /// <summary>
    /// Create sets this, defaulting to 0.80, and SetAIModel overwrites it, so whichever call runs
    /// last wins.
    /// </summary>
    public decimal ConfidenceThreshold { get; private set; }

    // Action to take
    public string ActionType { get; private set; } = string.Empty; // Mute, Kick, Ban, DeleteMessage, Warn, ShadowBan
    public int? ActionDurationMinutes { get; private set; }
    public bool RequiresHumanReview { get; private set; }
    public int? AutoEscalateAfter { get; private set; } // Auto-escalate after N violations

    // Severity and consequences
    public string Severity { get; private set; } = "Medium"; // Low, Medium, High, Critical
    public bool ImmediateAction { get; private set; }
    public string? CustomMessage { get; private set; }

    // Rule exemptions
    public string? ExemptRoles { get; private set; } // JSON array
    public string? WhitelistedTerms { get; private set; } // JSON array

    // Performance tracking
    public int TotalTriggers { get; private set; }
    public int TruePositives { get; private set; }
    public int FalsePositives { get; private set; }
    /// <summary>
    /// A percentage from 0 to 100 of triggers judged true positives, and null until RecordTrigger
    /// first runs.
    /// </summary>
    public decimal? Accuracy { get; private set; }
    public DateTime? LastTriggered { get; private set; }

    private AutoModerationRule() { } // EF Core

    /// <summary>
    /// Only ruleName is checked, so category, detection and action strings are stored as given. New
    /// rules start active, with Severity left at "Medium" and every counter at zero.
    /// </summary>
    public static AutoModerationRule Create(
        Guid organizationId,
        string ruleName,
        string ruleCategory,
        string detectionType,
        string actionType,
        decimal confidenceThreshold = 0.80m,
        bool isGlobal = false)
    {
        if (string.IsNullOrWhiteSpace(ruleName))
            throw new ArgumentException("Rule name is required", nameof(ruleName));

        return new AutoModerationRule
        {
            OrganizationId = organizationId,
            RuleName = ruleName,
            RuleCategory = ruleCategory,
            DetectionType = detectionType,
            ActionType = actionType,
            ConfidenceThreshold = confidenceThreshold,
            IsGlobal = isGlobal,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetTriggerPattern(string pattern)
    {
        TriggerPattern = pattern;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetAIModel(string modelName, decimal confidenceThreshold)
    {
        AIModelName = modelName;
        ConfidenceThreshold = confidenceThreshold;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetActionDetails(int? durationMinutes, bool requiresHumanReview, int? autoEscalateAfter)
    {
        ActionDurationMinutes = durationMinutes;
        RequiresHumanReview = requiresHumanReview;
        AutoEscalateAfter = autoEscalateAfter;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSeverity(string severity, bool immediateAction, string? customMessage = null)
    {
        Severity = severity;
        ImmediateAction = immediateAction;
        CustomMessage = customMessage;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A null or empty list leaves the matching stored JSON as it was, so a list set earlier stays
    /// in place. UpdatedAt is stamped either way.
    /// </summary>
    public void SetExemptions(List<string>? exemptRoles, List<string>? whitelistedTerms)
    {
        if (exemptRoles != null && exemptRoles.Any())
            ExemptRoles = JsonSerializer.Serialize(exemptRoles);

        if (whitelistedTerms != null && whitelistedTerms.Any())
            WhitelistedTerms = JsonSerializer.Serialize(whitelistedTerms);

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Each call adds one to TotalTriggers and one to exactly one outcome counter, so TruePositives
    /// plus FalsePositives equals TotalTriggers. Example: after three true verdicts and one false,
    /// Accuracy = 3 / 4 * 100 = 75.
    /// </summary>
    public void RecordTrigger(bool isTruePositive)
    {
        TotalTriggers++;
        if (isTruePositive)
            TruePositives++;
        else
            FalsePositives++;

        if (TotalTriggers > 0)
            Accuracy = ((decimal)TruePositives / TotalTriggers) * 100m;

        LastTriggered = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns a new list on each call. A null or empty ExemptRoles, or stored JSON null, yields an
    /// empty list. Malformed JSON is not caught here, so JsonSerializer's exception reaches the
    /// caller.
    /// </summary>
    public List<string> GetExemptRoles()
    {
        if (string.IsNullOrEmpty(ExemptRoles))
            return new List<string>();

        return JsonSerializer.Deserialize<List<string>>(ExemptRoles) ?? new List<string>();
    }
}

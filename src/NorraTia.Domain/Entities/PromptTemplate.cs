/*
 * Holds an organization's reusable prompt: the system prompt, the user prompt template, a status
 * and measured metrics. Create starts the template as Draft at version 1. UpdateContent replaces
 * both prompt texts and bumps CurrentVersionNumber. Activate and Deprecate switch Status using the
 * Statuses constants, and UpdateMetrics overwrites the recorded figures.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class PromptTemplate : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string PromptType { get; set; } = string.Empty;
    /// <summary>
    /// The default matches Statuses.Draft, and the nested constants are the only values the methods
    /// here assign.
    /// </summary>
    public string Status { get; set; } = "Draft";

    public string Category { get; set; } = string.Empty;
    public string? PromptKey { get; set; }

    public string SystemPrompt { get; set; } = string.Empty;
    public string UserPromptTemplate { get; set; } = string.Empty;
    public string? Variables { get; set; }
    public string? DefaultValues { get; set; }

    public int CurrentVersionNumber { get; set; } = 1;
    public int EstimatedTokens { get; set; }
    public decimal EstimatedCost { get; set; }
    public int? AverageProcessingTime { get; set; }
    public decimal? SuccessRate { get; set; }

    public Guid? ActiveVersionId { get; set; }
    public virtual PromptVersion? ActiveVersion { get; set; }

    public bool IsExperimental { get; set; }
    public Guid? ExperimentId { get; set; }
    public virtual PromptExperiment? Experiment { get; set; }

    public virtual ICollection<PromptVersion> Versions { get; set; } = new List<PromptVersion>();

    public static PromptTemplate Create(
        Guid organizationId,
        string name,
        string promptType,
        string category,
        string systemPrompt,
        string userPromptTemplate)
    {
        return new PromptTemplate
        {
            OrganizationId = organizationId,
            Name = name,
            PromptType = promptType,
            Category = category,
            SystemPrompt = systemPrompt,
            UserPromptTemplate = userPromptTemplate,
            Status = Statuses.Draft,
            CurrentVersionNumber = 1,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void UpdateContent(string systemPrompt, string userPromptTemplate, string changeDescription)
    {
        SystemPrompt = systemPrompt;
        UserPromptTemplate = userPromptTemplate;
        // The counter only goes up, by one per call, so a new template at 1 becomes 2 after its
        // first update. The Versions collection is not touched here.
        CurrentVersionNumber++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        // The current status is not checked, so a Deprecated template can be activated again.
        Status = Statuses.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deprecate(string reason)
    {
        Status = Statuses.Deprecated;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Each call replaces all four values; nothing is averaged with earlier figures.
    /// </summary>
    public void UpdateMetrics(int averageProcessingTime, decimal successRate, int estimatedTokens, decimal estimatedCost)
    {
        AverageProcessingTime = averageProcessingTime;
        SuccessRate = successRate;
        EstimatedTokens = estimatedTokens;
        EstimatedCost = estimatedCost;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// String constants, so that callers and the methods above share one spelling for each Status
    /// value.
    /// </summary>
    public static class Statuses
    {
        public const string Draft = "Draft";
        public const string Active = "Active";
        public const string Deprecated = "Deprecated";
    }
}

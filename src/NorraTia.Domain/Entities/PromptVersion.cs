/*
 * Holds one numbered revision of a prompt template's system and user text, linked to its template
 * and optionally to the revision it follows, plus the tests run against it. Create fills in size
 * metrics from the two prompt strings at construction time. Later changes to SystemPrompt or
 * UserPromptTemplate through their public setters do not recompute TokenCount or CharacterCount.
 * Activate and Deprecate flip IsActive and stamp who or why and when, acting on this instance
 * only.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a specific version of a prompt with its content and metadata
    /// </summary>
    public class PromptVersion : BaseEntity
    {
        // Core Prompt Content
        public string SystemPrompt { get; set; } = string.Empty;
        public string UserPromptTemplate { get; set; } = string.Empty;

        // Version Management
        public int VersionNumber { get; set; }
        public string? VersionTag { get; set; } // e.g., 'v1.2-beta', 'stable-2025-01'
        public string? ChangeDescription { get; set; }
        public string? DiffFromPrevious { get; set; } // JSON diff

        // Parent Reference
        public Guid PromptTemplateId { get; set; }
        public virtual PromptTemplate PromptTemplate { get; set; }

        // Lineage Tracking
        public Guid? PreviousVersionId { get; set; }
        public virtual PromptVersion? PreviousVersion { get; set; }

        // Metrics
        public int TokenCount { get; set; }
        public int CharacterCount { get; set; }
        public string? ChangedVariables { get; set; }
        public string? Metadata { get; set; } // JSON: max_tokens, temperature, etc.

        // Activation Status
        public bool IsActive { get; set; }
        public DateTime? ActivatedAt { get; set; }
        public string? ActivatedBy { get; set; }
        public DateTime? DeprecatedAt { get; set; }
        public string? DeprecationReason { get; set; }

        // Navigation Properties
        public virtual ICollection<PromptTest> Tests { get; set; } = new List<PromptTest>();

        // Factory method
        public static PromptVersion Create(
            Guid promptTemplateId,
            int versionNumber,
            string systemPrompt,
            string userPromptTemplate,
            string changeDescription,
            Guid? previousVersionId = null)
        {
            // Both prompt strings have their Length read, so neither may be null. VersionNumber
            // and previousVersionId are stored as given, and nothing here compares them with other
            // versions of the same template.
            return new PromptVersion
            {
                PromptTemplateId = promptTemplateId,
                VersionNumber = versionNumber,
                SystemPrompt = systemPrompt,
                UserPromptTemplate = userPromptTemplate,
                ChangeDescription = changeDescription,
                PreviousVersionId = previousVersionId,
                TokenCount = EstimateTokens(systemPrompt, userPromptTemplate),
                CharacterCount = systemPrompt.Length + userPromptTemplate.Length,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// DeprecatedAt and DeprecationReason are not cleared, so a reactivated version still
        /// carries its earlier deprecation details.
        /// </summary>
        public void Activate(string activatedBy)
        {
            IsActive = true;
            ActivatedAt = DateTime.UtcNow;
            ActivatedBy = activatedBy;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// ActivatedAt and ActivatedBy stay in place, so the last activation remains recorded after
        /// deprecation.
        /// </summary>
        public void Deprecate(string reason)
        {
            IsActive = false;
            DeprecatedAt = DateTime.UtcNow;
            DeprecationReason = reason;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Divides the combined character count by four and rounds up. For example, 10 + 15 = 25
        /// characters gives 25 / 4.0 = 6.25, which becomes 7 tokens; two empty strings give 0.
        /// </summary>
        private static int EstimateTokens(string systemPrompt, string userPromptTemplate)
        {
            // Rough estimation: 1 token ≈ 4 characters
            return (int)Math.Ceiling((systemPrompt.Length + userPromptTemplate.Length) / 4.0);
        }
    }
}

using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a training module within a certification course.
    /// </summary>
    public class CertificationModule : BaseEntity
    {
        /// <summary>
        /// The certification definition this module belongs to.
        /// </summary>
        public Guid CertificationDefinitionId { get; private set; }

        /// <summary>
        /// Unique code for this module within the certification.
        /// </summary>
        public string ModuleCode { get; private set; } = string.Empty;

        /// <summary>
        /// Title of the module.
        /// </summary>
        public string Title { get; private set; } = string.Empty;

        /// <summary>
        /// Detailed description of the module content.
        /// </summary>
        public string Description { get; private set; } = string.Empty;

        /// <summary>
        /// Navigation property to the certification definition.
        /// </summary>
        public virtual CertificationDefinition CertificationDefinition { get; private set; } = null!;

        /// <summary>
        /// Type of content in this module.
        /// </summary>
        public ModuleContentType ContentType { get; private set; }

        /// <summary>
        /// URL to the module content (video URL, document path, etc.).
        /// </summary>
        public string? ContentUrl { get; private set; }

        /// <summary>
        /// Duration in minutes to complete the module.
        /// </summary>
        public int DurationMinutes { get; private set; }

        /// <summary>
        /// Transcript or text content for accessibility.
        /// </summary>
        public string? TranscriptJson { get; private set; }

        /// <summary>
        /// Learning objectives as JSON array.
        /// </summary>
        public string? ObjectivesJson { get; private set; }

        /// <summary>
        /// Knowledge check questions as JSON.
        /// </summary>
        public string? KnowledgeCheckJson { get; private set; }

        /// <summary>
        /// Number of knowledge check questions.
        /// </summary>
        public int KnowledgeCheckCount { get; private set; }

        /// <summary>
        /// Order of this module in the course.
        /// </summary>
        public int SequenceOrder { get; private set; }

        /// <summary>
        /// Whether this module is required to complete the certification.
        /// </summary>
        public bool IsRequired { get; private set; } = true;

        /// <summary>
        /// Whether this module is active.
        /// </summary>
        public bool IsActive { get; private set; } = true;

        /// <summary>
        /// Prerequisite module that must be completed first.
        /// </summary>
        public Guid? PrerequisiteModuleId { get; private set; }

        /// <summary>
        /// Navigation property to prerequisite module.
        /// </summary>
        public virtual CertificationModule? PrerequisiteModule { get; private set; }

        /// <summary>
        /// Era this content is relevant to (for historical context).
        /// </summary>
        public string? Era { get; private set; }

        /// <summary>
        /// Thumbnail image URL for the module.
        /// </summary>
        public string? ThumbnailUrl { get; private set; }

        // ── Structured Content Generation Fields ──────────────────────

        /// <summary>
        /// Structured lesson content JSON (sections, blocks, examples, hotspot suggestions).
        /// </summary>
        public string? DocumentContentJson { get; private set; }

        /// <summary>
        /// Schema version of the document content format.
        /// </summary>
        public string? ContentSchemaVersion { get; private set; }

        /// <summary>
        /// Video script storyboard JSON (scenes, narration, overlays, generation prompts).
        /// </summary>
        public string? VideoScriptJson { get; private set; }

        /// <summary>
        /// Image generation prompts JSON.
        /// </summary>
        public string? ImagePromptsJson { get; private set; }

        /// <summary>
        /// Timestamp when content was last generated.
        /// </summary>
        public DateTime? ContentGeneratedAt { get; private set; }

        /// <summary>
        /// Hash of source data used for generation (for regeneration drift detection).
        /// </summary>
        public string? ContentGenerationHash { get; private set; }

        /// <summary>
        /// Navigation property for module progress tracking.
        /// </summary>
        public virtual ICollection<ModuleProgress> Progress { get; private set; } = new List<ModuleProgress>();

        /// <summary>
        /// Private so modules are built through the Create factories.
        /// </summary>
        private CertificationModule() { }

        /// <summary>
        /// Creates a video training module.
        /// </summary>
        public static CertificationModule CreateVideoModule(
            Guid certificationDefinitionId,
            string moduleCode,
            string title,
            string description,
            int durationMinutes,
            int sequenceOrder,
            string? contentUrl = null)
        {
            // Only the video factory validates; CreateInteractiveModule does not, so a null
            // moduleCode there throws NullReferenceException from ToUpperInvariant instead of
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(moduleCode))
                throw new ArgumentException("Module code is required", nameof(moduleCode));
            if (string.IsNullOrWhiteSpace(title))
                throw new ArgumentException("Title is required", nameof(title));

            // ModuleCode is stored upper-cased with invariant culture, so "abc-01" and "ABC-01"
            // map to the same code; lookups should compare upper-cased values.
            return new CertificationModule
            {
                CertificationDefinitionId = certificationDefinitionId,
                ModuleCode = moduleCode.ToUpperInvariant(),
                Title = title,
                Description = description,
                ContentType = ModuleContentType.Video,
                ContentUrl = contentUrl,
                DurationMinutes = durationMinutes,
                SequenceOrder = sequenceOrder,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Creates an interactive training module with clickable hotspots on a video.
        /// </summary>
        public static CertificationModule CreateInteractiveModule(
            Guid certificationDefinitionId,
            string moduleCode,
            string title,
            string description,
            int durationMinutes,
            int sequenceOrder,
            string? contentUrl = null)
        {
            // Differs from the video factory only in ContentType and the missing argument checks.
            return new CertificationModule
            {
                CertificationDefinitionId = certificationDefinitionId,
                ModuleCode = moduleCode.ToUpperInvariant(),
                Title = title,
                Description = description,
                ContentType = ModuleContentType.Interactive,
                ContentUrl = contentUrl,
                DurationMinutes = durationMinutes,
                SequenceOrder = sequenceOrder,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Sets the learning objectives for this module.
        /// </summary>
        public void SetObjectives(string objectivesJson)
        {
            ObjectivesJson = objectivesJson;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the knowledge check questions.
        /// </summary>
        public void SetKnowledgeCheck(string knowledgeCheckJson, int questionCount)
        {
            KnowledgeCheckJson = knowledgeCheckJson;
            // The count is stored as given and not derived from the JSON, so it can drift from the
            // actual number of questions if callers disagree.
            KnowledgeCheckCount = questionCount;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the transcript for accessibility.
        /// </summary>
        public void SetTranscript(string transcriptJson)
        {
            TranscriptJson = transcriptJson;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the prerequisite module.
        /// </summary>
        public void SetPrerequisite(Guid? prerequisiteModuleId)
        {
            PrerequisiteModuleId = prerequisiteModuleId;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the era for historical context.
        /// </summary>
        public void SetEra(string era)
        {
            Era = era;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates the content URL and duration.
        /// </summary>
        public void UpdateContent(string contentUrl, int durationMinutes)
        {
            ContentUrl = contentUrl;
            // Overwrites ContentUrl, which SetVideoContent also uses for its JSON value; the two
            // setters replace each other's output.
            DurationMinutes = durationMinutes;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates the thumbnail and sequence order.
        /// </summary>
        public void UpdateDisplay(string? thumbnailUrl, int sequenceOrder)
        {
            ThumbnailUrl = thumbnailUrl;
            SequenceOrder = sequenceOrder;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Marks the module as optional.
        /// </summary>
        public void MarkOptional()
        {
            IsRequired = false;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Marks the module as required.
        /// </summary>
        public void MarkRequired()
        {
            IsRequired = true;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Activates the module.
        /// </summary>
        public void Activate()
        {
            IsActive = true;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Deactivates the module.
        /// </summary>
        public void Deactivate()
        {
            IsActive = false;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Whether this is a microlearning module (short, focused).
        /// </summary>
        public bool IsMicrolearning => DurationMinutes > 0 && DurationMinutes <= 6;

        /// <summary>
        /// Whether this module has generated structured content.
        /// </summary>
        public bool HasStructuredContent => !string.IsNullOrEmpty(DocumentContentJson);

        /// <summary>
        /// Stores generated lesson document content.
        /// </summary>
        public void SetStructuredContent(string json, string? imagePromptsJson, string hash, string schemaVersion = "1.0")
        {
            // The hash stored here is what NeedsContentRegeneration compares against later. It is
            // shared with SetVideoScript, so whichever ran last owns the hash.
            DocumentContentJson = json;
            ContentSchemaVersion = schemaVersion;
            // Replaces the image prompts outright; passing null clears prompts that a video script
            // may have set.
            ImagePromptsJson = imagePromptsJson;
            ContentGenerationHash = hash;
            ContentGeneratedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Clears all generated content (on regeneration).
        /// </summary>
        public void ClearGeneratedContent()
        {
            // Leaves VideoScriptJson untouched; with the hash cleared, NeedsContentRegeneration
            // returns true for any input afterwards.
            DocumentContentJson = null;
            ContentSchemaVersion = null;
            ImagePromptsJson = null;
            ContentGenerationHash = null;
            ContentGeneratedAt = null;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Stores generated video script content.
        /// </summary>
        public void SetVideoScript(string scriptJson, string? imagePromptsJson, string hash)
        {
            // Writes the same ImagePromptsJson, hash and timestamp fields as SetStructuredContent,
            // so generating the script after the lesson replaces the lesson's hash and prompts.
            VideoScriptJson = scriptJson;
            ImagePromptsJson = imagePromptsJson;
            ContentGenerationHash = hash;
            ContentGeneratedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Checks if content needs regeneration based on hash comparison.
        /// </summary>
        public bool NeedsContentRegeneration(string currentHash)
        {
            // A missing stored hash always counts as stale. Otherwise this is an ordinal,
            // case-sensitive comparison, so the same digest in different letter case still
            // triggers regeneration.
            return string.IsNullOrEmpty(ContentGenerationHash) ||
                   ContentGenerationHash != currentHash;
        }

        /// <summary>
        /// Sets rendered video URLs (e.g. JSON dictionary of language->url, or packaging pointer).
        /// </summary>
        public void SetVideoContent(string videoUrlsJson)
        {
            // ContentUrl is reused to hold a JSON payload rather than a single URL, so readers
            // must not assume it is a plain link.
            this.ContentUrl = videoUrlsJson;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}

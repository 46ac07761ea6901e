/*
 * Holds one published snapshot of a PlatformTemplate's subject and body, linked through
 * TemplateId, with version number and publish details.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Append-only version history for each PlatformTemplate.
    /// </summary>
    public class PlatformTemplateVersion
    {
        [Key]
        public int PlatformTemplateVersionId { get; set; }

        public int TemplateId { get; set; }
        public PlatformTemplate Template { get; set; } = null!;

        public int Version { get; set; }
        public string Body { get; set; } = null!;
        public string Subject { get; set; } = null!;
        /// <summary>
        /// Has no default, so an unset value stays DateTime.MinValue.
        /// </summary>
        public DateTime PublishedAt { get; set; }
        public string? PublishedBy { get; set; }
        public string? ChangeNote { get; set; }
    }
}

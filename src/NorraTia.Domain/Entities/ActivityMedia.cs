/*
 * Holds one media item attached to an activity within an organization: its URL, type, size,
 * optional dimensions and duration, sort position and optional external source reference. Every
 * property has a public setter and no checks, so callers must validate the values.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    public class ActivityMedia : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid ActivityId { get; set; }
        public ActivityMediaType MediaType { get; set; }
        public string Url { get; set; } = string.Empty;
        public string? ThumbnailUrl { get; set; }
        public string ContentType { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public int? DurationSeconds { get; set; }
        public int SortOrder { get; set; }
        public string? ExternalProvider { get; set; }
        public string? ExternalId { get; set; }
    }
}

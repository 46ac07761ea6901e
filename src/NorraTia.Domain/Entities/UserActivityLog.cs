/*
 * A plain record of one user action within an organization, with every field publicly settable:
 * activity type, description, optional target entity, free-form metadata, IP address and user
 * agent. There is no factory or validation, so callers fill every field directly.
 */
namespace NorraTia.Domain.Entities
{
    using NorraTia.Domain.Identity;
    using NorraTia.SharedKernel;

    public class UserActivityLog : BaseEntity, ITenantEntity
    {
        public Guid UserId { get; set; }
        public Guid OrganizationId { get; set; }
        public string ActivityType { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? EntityType { get; set; }
        public Guid? EntityId { get; set; }
        public string? Metadata { get; set; }
        public string? IpAddress { get; set; }
        public string? UserAgent { get; set; }

        public ApplicationUser User { get; set; } = null!;
        public Organization Organization { get; set; } = null!;
    }
}

namespace NorraTia.Domain.Entities
{
    using NorraTia.Domain.Identity;
    using NorraTia.SharedKernel;

    /// <summary>
    /// Per-user column layout for a named view: column settings and order.
    /// </summary>
    public class UserColumnPreference : BaseEntity, ITenantEntity
    {
        public Guid UserId { get; set; }

        public Guid OrganizationId { get; set; }

        public string ViewName { get; set; } = string.Empty;

        /// <summary>
        /// Kind of view this preference belongs to.
        /// </summary>
        public string ViewType { get; set; } = "custom";

        /// <summary>
        /// Page the preference applies to.
        /// </summary>
        public string TargetPage { get; set; } = string.Empty;

        /// <summary>
        /// Per-column settings, serialised as JSON.
        /// </summary>
        public string ColumnSettings { get; set; } = "{}";

        /// <summary>
        /// Column ordering, serialised as a JSON array of column keys.
        /// </summary>
        public string ColumnOrder { get; set; } = "[]";

        public bool IsDefault { get; set; }

        // Navigation properties
        public ApplicationUser User { get; set; } = null!;
        public Organization Organization { get; set; } = null!;
    }
}

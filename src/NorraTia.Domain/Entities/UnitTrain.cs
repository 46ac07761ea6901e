/*
 * Defines a block of cars that runs between two industries on one layout, and freezes that
 * definition once it is released. Create and Update apply the same rules: ids must be non-empty,
 * the name must be non-blank and is trimmed, there must be at least one car, and the commodity is
 * trimmed or stored as null when blank. Release stamps BlockReleaseAt once. After that, both
 * Release and Update return without changing anything, so the release time and the train's
 * definition stay fixed.
 */
namespace NorraTia.Domain.Entities
{
    using NorraTia.SharedKernel;

    /// <summary>
    /// A grouping of rolling stock that should move together as a unit.
    /// </summary>
    public class UnitTrain : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public virtual Organization Organization { get; private set; } = null!;

        public Guid LayoutId { get; private set; }
        public virtual Layout Layout { get; private set; } = null!;

        public string Name { get; private set; } = string.Empty;

        /// <summary>
        /// Origin and destination are never compared, so both may name the same industry.
        /// </summary>
        public Guid OriginIndustryId { get; private set; }
        public virtual LayoutIndustry OriginIndustry { get; private set; } = null!;

        public Guid DestinationIndustryId { get; private set; }
        public virtual LayoutIndustry DestinationIndustry { get; private set; } = null!;

        public int CarCount { get; private set; }

        public string? Commodity { get; private set; }

        /// <summary>
        /// Set when the train is released to run; later updates are ignored.
        /// </summary>
        public DateTime? BlockReleaseAt { get; private set; }

        private UnitTrain() { } // EF Core

        public static UnitTrain Create(
            Guid organizationId,
            Guid layoutId,
            string name,
            Guid originIndustryId,
            Guid destinationIndustryId,
            int carCount,
            string? commodity = null)
        {
            if (organizationId == Guid.Empty)
                throw new ArgumentException("Organization is required", nameof(organizationId));
            if (layoutId == Guid.Empty)
                throw new ArgumentException("Layout is required", nameof(layoutId));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Name is required", nameof(name));
            if (originIndustryId == Guid.Empty)
                throw new ArgumentException("Origin is required", nameof(originIndustryId));
            if (destinationIndustryId == Guid.Empty)
                throw new ArgumentException("Destination is required", nameof(destinationIndustryId));
            // A carCount of 0 or less throws ArgumentOutOfRangeException; 1 is the smallest value
            // accepted.
            if (carCount < 1)
                throw new ArgumentOutOfRangeException(nameof(carCount), "CarCount must be at least 1");

            // A commodity of "  " becomes null, and " coal " becomes "coal". The name is trimmed
            // the same way, after the blank check.
            return new UnitTrain
            {
                OrganizationId = organizationId,
                LayoutId = layoutId,
                Name = name.Trim(),
                OriginIndustryId = originIndustryId,
                DestinationIndustryId = destinationIndustryId,
                CarCount = carCount,
                Commodity = string.IsNullOrWhiteSpace(commodity) ? null : commodity.Trim(),
                CreatedAt = DateTime.UtcNow
            };
        }

        public void Release()
        {
            // A second call keeps the first release time instead of moving it forward.
            if (BlockReleaseAt.HasValue) return;
            BlockReleaseAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Update(string name, Guid originIndustryId, Guid destinationIndustryId, int carCount, string? commodity)
        {
            // After release this returns before any validation, so even invalid arguments raise no
            // exception and nothing changes. Layout and organization can never be changed here.
            if (BlockReleaseAt.HasValue) return;
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Name is required", nameof(name));
            if (originIndustryId == Guid.Empty)
                throw new ArgumentException("Origin is required", nameof(originIndustryId));
            if (destinationIndustryId == Guid.Empty)
                throw new ArgumentException("Destination is required", nameof(destinationIndustryId));
            if (carCount < 1)
                throw new ArgumentOutOfRangeException(nameof(carCount), "CarCount must be at least 1");

            Name = name.Trim();
            OriginIndustryId = originIndustryId;
            DestinationIndustryId = destinationIndustryId;
            CarCount = carCount;
            Commodity = string.IsNullOrWhiteSpace(commodity) ? null : commodity.Trim();
            UpdatedAt = DateTime.UtcNow;
        }
    }
}

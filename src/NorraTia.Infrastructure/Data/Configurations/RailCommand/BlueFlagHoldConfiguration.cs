using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core configuration for <see cref="BlueFlagHold"/>.
/// Maps to dbo.BlueFlagHolds.
/// </summary>
public class BlueFlagHoldConfiguration : BaseEntityConfiguration<BlueFlagHold>
{
    /// <summary>
    /// A hold with a null ReleasedAt is still applied.
    /// </summary>
    public override void Configure(EntityTypeBuilder<BlueFlagHold> builder)
    {
        base.Configure(builder);

        builder.ToTable("BlueFlagHolds", "dbo");

        builder.Property(e => e.TrainId)
            .IsRequired();

        builder.Property(e => e.OwnerCrewId)
            .IsRequired();

        builder.Property(e => e.AppliedAt)
            .IsRequired();

        builder.Property(e => e.ReleasedAt);

        builder.Property(e => e.Reason)
            .HasMaxLength(500);

        builder.Property(e => e.OrganizationId);

        // IsActive is computed; it is not persisted.
        builder.Ignore(e => e.IsActive);

        // Filter on DeletedAt: soft-deleted holds must release their TrainId slot
        // so a new hold can be applied afterward. A full unique index would
        // prevent that re-apply.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // At most one unreleased, undeleted hold per train. Applying a second hold fails until the
        // first is released or soft-deleted.
        builder.HasIndex(e => e.TrainId)
            .IsUnique()
            .HasFilter("[ReleasedAt] IS NULL AND [DeletedAt] IS NULL");

        // Supports listing a train's holds by time, including released ones.
        builder.HasIndex(e => new { e.TrainId, e.AppliedAt })
            .HasFilter("[DeletedAt] IS NULL");
    }
}

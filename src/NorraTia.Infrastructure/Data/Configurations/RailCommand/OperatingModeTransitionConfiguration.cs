using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core entity configuration for <see cref="OperatingModeTransition"/>.
/// Table: dbo.<c>OperatingModeTransitions</c> — explicit schema.
///
/// PublicId is unique among live rows; the (TrainId, OccurredAt) composite
/// serves reads of the most-recent transitions for a train.
/// </summary>
public class OperatingModeTransitionConfiguration : BaseEntityConfiguration<OperatingModeTransition>
{
    public override void Configure(EntityTypeBuilder<OperatingModeTransition> builder)
    {
        base.Configure(builder);

        // The schema is given explicitly here while the other tables take the default schema.
        builder.ToTable("OperatingModeTransitions", "dbo");

        builder.Property(e => e.TrainId).IsRequired();
        builder.Property(e => e.MeshSessionId);
        builder.Property(e => e.OpsSessionId);
        // FromMode is optional, unlike ToMode, so a row can record a mode with no prior mode.
        builder.Property(e => e.FromMode).HasMaxLength(20);
        builder.Property(e => e.ToMode).IsRequired().HasMaxLength(20);
        builder.Property(e => e.Origin).IsRequired().HasMaxLength(32);
        builder.Property(e => e.Reason).HasMaxLength(500);
        builder.Property(e => e.OccurredAt).IsRequired();
        builder.Property(e => e.OrganizationId);

        // The filter names the column as a literal string rather than through nameof, so renaming
        // DeletedAt leaves this filter stale.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Both indexes here use default names, unlike the other tables, which set names
        // explicitly.
        builder.HasIndex(e => new { e.TrainId, e.OccurredAt })
            .HasFilter("[DeletedAt] IS NULL");
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF configuration for <see cref="LayoutHardwareConnection"/>.
/// Enforces one row per slot per layout via a filtered unique index
/// (SlotNumber IS NOT NULL AND DeletedAt IS NULL).
/// </summary>
public class LayoutHardwareConnectionConfiguration : BaseEntityConfiguration<LayoutHardwareConnection>
{
    public override void Configure(EntityTypeBuilder<LayoutHardwareConnection> builder)
    {
        base.Configure(builder);

        builder.ToTable("LayoutHardwareConnections", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.LayoutId).IsRequired();
        builder.Property(e => e.DriverType).HasMaxLength(50);
        builder.Property(e => e.ConnectionString).HasMaxLength(500);
        builder.Property(e => e.DisplayName).HasMaxLength(200).IsRequired();

        // SlotNumber is nullable; rows without a slot are unconstrained, so any number of them may
        // exist per layout.
        builder.Property(e => e.SlotNumber);
        builder.Property(e => e.Name).HasMaxLength(64);

        // RowVersion is the SQL Server concurrency token; LastModifiedSource
        // records the source of the last write.
        builder.Property(e => e.RowVersion)
            .IsRowVersion()
            .HasColumnType("rowversion");
        // Any update to this row changes RowVersion, so a save that carries a stale value fails
        // with a concurrency exception instead of overwriting.
        builder.Property(e => e.LastModifiedSource)
            .HasMaxLength(50);

        // At most one active connection per slot per layout; soft-deleting the row frees the slot
        // for reuse.
        builder.HasIndex(e => new { e.LayoutId, e.SlotNumber })
            .IsUnique()
            .HasFilter("[SlotNumber] IS NOT NULL AND [DeletedAt] IS NULL")
            .HasDatabaseName("UX_LayoutHardwareConnections_LayoutSlot");
    }
}

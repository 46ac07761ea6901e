using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>EF mapping for the append-only driver-change audit.
/// <para>No FKs are mapped: the audit outlives the rows it describes.
/// Indexed for the two read shapes: per hardware connection (timeline) and
/// per layout.</para></summary>
public class DriverConfigChangeAuditConfiguration
    : BaseEntityConfiguration<DriverConfigChangeAudit>
{
    public override void Configure(EntityTypeBuilder<DriverConfigChangeAudit> builder)
    {
        base.Configure(builder);

        builder.ToTable("DriverConfigChangeAudits", "dbo");

        builder.Property(e => e.LayoutId).IsRequired();
        builder.Property(e => e.LayoutHardwareConnectionId).IsRequired();
        // Nullable: a change may concern the whole connection rather than one slot.
        builder.Property(e => e.SlotNumber);
        builder.Property(e => e.FromDriverType).HasMaxLength(50);
        builder.Property(e => e.ToDriverType).HasMaxLength(50);
        // Connection strings are kept at 500 characters in both columns; longer values fail to
        // save.
        builder.Property(e => e.FromConnectionString).HasMaxLength(500);
        builder.Property(e => e.ToConnectionString).HasMaxLength(500);
        // Unbounded text holds the full before and after configs.
        builder.Property(e => e.FromDriverConfig);
        builder.Property(e => e.ToDriverConfig);
        builder.Property(e => e.Source).IsRequired().HasMaxLength(50);
        // LearnState is stored by name, so renaming an enum member leaves old audit rows
        // unreadable.
        builder.Property(e => e.LearnState)
            .IsRequired()
            .HasMaxLength(20)
            .HasConversion<string>();
        builder.Property(e => e.Note).HasMaxLength(500);
        // OccurredAt follows the ID in both read indexes so a timeline is a range scan.
        builder.Property(e => e.OccurredAt).IsRequired();
        // Nullable and not indexed; reads go by layout or connection.
        builder.Property(e => e.OrganizationId);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Timeline read (per hardware connection, ordered by time).
        builder.HasIndex(e => new { e.LayoutHardwareConnectionId, e.OccurredAt })
            .HasFilter("[DeletedAt] IS NULL");

        // Per-layout read, ordered by time.
        builder.HasIndex(e => new { e.LayoutId, e.OccurredAt })
            .HasFilter("[DeletedAt] IS NULL");
    }
}

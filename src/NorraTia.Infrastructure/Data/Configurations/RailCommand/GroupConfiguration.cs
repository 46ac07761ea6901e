using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>EF configuration for <see cref="Group"/>.</summary>
public class GroupConfiguration : BaseEntityConfiguration<Group>
{
    public override void Configure(EntityTypeBuilder<Group> builder)
    {
        base.Configure(builder);

        builder.ToTable("Groups");

        builder.Property(g => g.OrganizationId).IsRequired();

        // Stored as the enum's integer value, so reordering or renumbering the enum changes the
        // meaning of stored rows and breaks the Type = 0 filter below.
        builder.Property(g => g.Type)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(g => g.Name)
            .IsRequired()
            .HasMaxLength(120);

        // Optional Layout id scoping a group to a single railroad.
        builder.Property(g => g.LayoutId);

        // Distinguishes user-authored groups from generated ones of the same Type.
        builder.Property(g => g.IsUserAuthored)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(g => g.HeadBlockId);
        // Persisted as a nullable byte, so the enum's underlying values must fit in 0 to 255.
        builder.Property(g => g.HeadBlockEnd)
            .HasConversion<byte?>();
        // decimal(5,4) holds values from -9.9999 to 9.9999 with four decimal places, e.g. 0.2500;
        // anything larger fails on save.
        builder.Property(g => g.StartOffset)
            .HasColumnType("decimal(5,4)");

        builder.Property(g => g.TailBlockId);

        builder.Property(g => g.BlocksOccupiedJson)
            .HasColumnType("nvarchar(max)");

        // Persisted length and weight scalars.
        builder.Property(g => g.LengthMm);
        builder.Property(g => g.WeightKg);

        // DCC consisting fields.
        builder.Property(g => g.DccAddress);
        builder.Property(g => g.Direction);
        builder.Property(g => g.SpeedStep);

        builder.HasIndex(g => g.OrganizationId)
            .HasDatabaseName("IX_Groups_OrganizationId");
        // Soft-deleted groups are left out, so callers must also filter on DeletedAt IS NULL to
        // use this index.
        builder.HasIndex(g => new { g.LayoutId, g.Type })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_Groups_LayoutId_Type");
        // Groups with no head block are left out of the index.
        builder.HasIndex(g => g.HeadBlockId)
            .HasFilter("[DeletedAt] IS NULL AND [HeadBlockId] IS NOT NULL")
            .HasDatabaseName("IX_Groups_HeadBlockId");
        // One DCC address per layout among active rows of Type 0.
        builder.HasIndex(g => new { g.LayoutId, g.DccAddress })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [DccAddress] IS NOT NULL AND [Type] = 0")
            .HasDatabaseName("UX_Groups_Layout_DccAddress");
        // Covers listing user-authored groups of a given Type for a layout.
        builder.HasIndex(g => new { g.LayoutId, g.Type, g.IsUserAuthored })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_Groups_LayoutId_Type_IsUserAuthored");
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core fluent configuration for <see cref="SignalSpeedBand"/>. Two
/// separate unique filtered indexes cover the system-default (OrganizationId is
/// NULL) and per-organization (non-null) namespaces so the same NAME can exist
/// once at the global level and once per organization.
/// </summary>
public class SignalSpeedBandConfiguration : BaseEntityConfiguration<SignalSpeedBand>
{
    public override void Configure(EntityTypeBuilder<SignalSpeedBand> builder)
    {
        base.Configure(builder);

        builder.ToTable("SignalSpeedBands");

        builder.Property(b => b.Name)
            .IsRequired()
            .HasMaxLength(50);

        // Rows with a NULL OrganizationId, the system defaults, are left out of this index.
        builder.HasIndex(b => b.OrganizationId)
            .HasDatabaseName("IX_SignalSpeedBands_OrganizationId")
            .HasFilter("[OrganizationId] IS NOT NULL");

        // This unique index covers only live global rows; a soft-deleted band does not block reuse
        // of its name.
        builder.HasIndex(b => b.Name)
            .HasDatabaseName("UX_SignalSpeedBands_Global_Name")
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [OrganizationId] IS NULL");

        // A plain unique index on (OrganizationId, Name) would treat NULL as a single value in SQL
        // Server; the second filter keeps global rows under the separate rule above.
        builder.HasIndex(b => new { b.OrganizationId, b.Name })
            .HasDatabaseName("UX_SignalSpeedBands_Org_Name")
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [OrganizationId] IS NOT NULL");
    }
}

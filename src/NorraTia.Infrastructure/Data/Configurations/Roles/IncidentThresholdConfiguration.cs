/*
 * Maps incident thresholds to dbo.IncidentThresholds with an optional organization link, era and
 * key columns stored as enum names, and a two-decimal value. Its unique index allows one live row
 * per era, key and organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.Roles;

/// <summary>
/// EF Core configuration for <see cref="IncidentThreshold"/>. Maps to dbo.IncidentThresholds.
/// </summary>
public class IncidentThresholdConfiguration : BaseEntityConfiguration<IncidentThreshold>
{
    public override void Configure(EntityTypeBuilder<IncidentThreshold> builder)
    {
        base.Configure(builder);

        builder.ToTable("IncidentThresholds", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired(false);

        // Stored as the enum's string name (HasConversion<string>).
        builder.Property(e => e.Era)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(e => e.ThresholdKey)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(40);

        // Precision 12 with scale 2 leaves ten digits before the point, so the largest value it
        // can hold is 9999999999.99.
        builder.Property(e => e.Value).HasPrecision(12, 2);

        builder.Property(e => e.Notes).HasMaxLength(500);

        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // SQL Server treats NULLs as equal in a unique index, so for one era and key there can be
        // only one live row with no organization, plus one row for each organization.
        builder.HasIndex(e => new { e.Era, e.ThresholdKey, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.ThresholdKey, e.Era })
            .HasFilter("[DeletedAt] IS NULL");
    }
}

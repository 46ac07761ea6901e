using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for IndustrySeasonalProfile.
///
/// The unique index on (Name, OrganizationId) enforces one profile per name
/// within each organization and among platform defaults.
/// </summary>
public class IndustrySeasonalProfileConfiguration : BaseEntityConfiguration<IndustrySeasonalProfile>
{
    public override void Configure(EntityTypeBuilder<IndustrySeasonalProfile> builder)
    {
        base.Configure(builder);

        builder.ToTable("IndustrySeasonalProfiles", "dbo");

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(100);

        // Held as free-form JSON text of unlimited length; the database does not check its shape.
        builder.Property(e => e.MonthlyMultipliersJson)
            .IsRequired()
            .HasColumnType("nvarchar(max)");

        // Restrict blocks deleting an organization that still owns profiles, whereas capabilities
        // use SetNull for the same key.
        builder.HasOne<NorraTia.Domain.Entities.Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Scoped unique index: per-organization profiles can share names with the
        // platform default (OrganizationId = null) and with other tenants. Soft-deleted
        // rows are excluded so a tenant can re-create a profile under their old name.
        builder.HasIndex(e => new { e.Name, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Supports loading all profiles for one organization; platform defaults are the null
        // OrganizationId rows.
        builder.HasIndex(e => e.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");
    }
}

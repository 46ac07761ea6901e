/*
 * Maps the sound profile entity to the RcSoundProfiles table, with required and length limits on
 * its columns, a one-to-many link to its events keyed by RcSoundProfileId, and indexes on
 * OrganizationId.
 */
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

public class RcSoundProfileConfiguration : BaseEntityConfiguration<RcSoundProfile>
{
    public override void Configure(EntityTypeBuilder<RcSoundProfile> builder)
    {
        base.Configure(builder);

        builder.ToTable("RcSoundProfiles");

        builder.Property(p => p.OrganizationId).IsRequired();
        builder.Property(p => p.Name).IsRequired().HasMaxLength(120);
        builder.Property(p => p.Description).HasMaxLength(500);

        // Cascade delete owned events when the profile is removed.
        builder.HasMany(p => p.Events)
            .WithOne()
            .HasForeignKey(e => e.RcSoundProfileId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(p => p.OrganizationId)
            .HasDatabaseName("IX_RcSoundProfiles_OrganizationId");

        // Only rows whose DeletedAt is null count here, so two live profiles in one organization
        // cannot share a name, but a soft-deleted profile named "Yard" does not block a new
        // "Yard".
        builder.HasIndex(p => new { p.OrganizationId, p.Name })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_RcSoundProfiles_Org_Name");
    }
}

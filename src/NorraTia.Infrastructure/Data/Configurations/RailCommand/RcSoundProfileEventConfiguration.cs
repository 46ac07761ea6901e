/*
 * Maps sound profile events to the RcSoundProfileEvents table, where each row ties an event key to
 * a sound asset URL and a volume under a parent profile.
 */
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

public class RcSoundProfileEventConfiguration : BaseEntityConfiguration<RcSoundProfileEvent>
{
    public override void Configure(EntityTypeBuilder<RcSoundProfileEvent> builder)
    {
        base.Configure(builder);

        builder.ToTable("RcSoundProfileEvents");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.RcSoundProfileId).IsRequired();
        builder.Property(e => e.EventKey).IsRequired().HasMaxLength(100);
        builder.Property(e => e.SoundAssetUrl).IsRequired().HasMaxLength(500);
        // Precision 5 with scale 2 stores at most three digits before the decimal point and two
        // after, so the largest value is 999.99.
        builder.Property(e => e.Volume).HasPrecision(5, 2);

        builder.HasIndex(e => e.OrganizationId)
            .HasDatabaseName("IX_RcSoundProfileEvents_OrganizationId");

        // This index is not unique, so it does not stop one profile from holding two live rows
        // with the same EventKey; it serves lookups by profile and key.
        builder.HasIndex(e => new { e.RcSoundProfileId, e.EventKey })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_RcSoundProfileEvents_Profile_EventKey");
    }
}

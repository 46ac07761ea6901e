/*
 * Maps a lookup table of drivers keyed directly by a short string DriverId. No generated key and
 * no base mapping are involved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Lookups;

namespace NorraTia.Infrastructure.Data.Configurations;

internal sealed class KnownDriverConfiguration : IEntityTypeConfiguration<KnownDriver>
{
    public void Configure(EntityTypeBuilder<KnownDriver> b)
    {
        b.ToTable("KnownDriver");
        b.HasKey(x => x.DriverId);

        // The key is non-Unicode, so only characters the column's code page can represent are
        // stored intact.
        b.Property(x => x.DriverId)
            .HasMaxLength(32).IsRequired().IsUnicode(false);

        b.Property(x => x.DisplayName)
            .HasMaxLength(64).IsRequired();

        b.Property(x => x.Vendor)
            .HasMaxLength(64).IsRequired();
    }
}

/*
 * Maps message types known per driver, keyed by the driver id and message code together. Display
 * name, category and disclosure level are required, and the description is optional.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Lookups;

namespace NorraTia.Infrastructure.Data.Configurations;

internal sealed class KnownVendorMessageTypeConfiguration : IEntityTypeConfiguration<KnownVendorMessageType>
{
    public void Configure(EntityTypeBuilder<KnownVendorMessageType> b)
    {
        b.ToTable("KnownVendorMessageType");

        // With the composite key, one message code can appear under several drivers but only once
        // per driver.
        b.HasKey(x => new { x.DriverId, x.MessageCode });

        // Same width and non-Unicode storage as the DriverId key of the driver lookup table.
        b.Property(x => x.DriverId)
            .HasMaxLength(32).IsRequired().IsUnicode(false);
        b.Property(x => x.MessageCode)
            .HasMaxLength(32).IsRequired().IsUnicode(false);
        b.Property(x => x.DisplayName)
            .HasMaxLength(64).IsRequired();
        // Description is the only optional column in this table.
        b.Property(x => x.Description).HasMaxLength(256);

        // Free-form short tags rather than enums.
        b.Property(x => x.Category)
            .HasMaxLength(32).IsRequired().IsUnicode(false);
        // Like Category, DisclosureLevel is unchecked non-Unicode text, so the database accepts
        // any value up to 32 characters.
        b.Property(x => x.DisclosureLevel)
            .HasMaxLength(32).IsRequired().IsUnicode(false);
    }
}

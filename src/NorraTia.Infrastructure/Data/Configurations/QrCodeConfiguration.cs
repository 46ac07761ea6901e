/*
 * Maps QrCode to QrCodes and links each code to a rolling stock item and an organization. It also
 * indexes codes for lookup by value, by item and by organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class QrCodeConfiguration : IEntityTypeConfiguration<QrCode>
{
    public void Configure(EntityTypeBuilder<QrCode> builder)
    {
        builder.ToTable("QrCodes");
        builder.HasKey(q => q.Id);

        builder.Property(q => q.QrCodeValue)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(q => q.QrCodeImageUrl)
            .HasMaxLength(500);

        builder.Property(q => q.IsActive)
            .IsRequired();

        builder.Property(q => q.GeneratedAt)
            .IsRequired();

        builder.Property(q => q.ScanCount)
            .HasDefaultValue(0)
            .IsRequired();

        // Restrict, here and on the organization link, makes deleting a rolling stock item or an
        // organization fail while a QrCode still points to it.
        builder.HasOne(q => q.RollingStock)
            .WithMany()
            .HasForeignKey(q => q.RollingStockId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(q => q.Organization)
            .WithMany()
            .HasForeignKey(q => q.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(q => q.QrCodeValue).IsUnique();
        // This index is not unique, so the schema allows several active codes for one rolling
        // stock item. It serves lookups of an item's active codes.
        builder.HasIndex(q => new { q.RollingStockId, q.IsActive });
        builder.HasIndex(q => q.OrganizationId);
    }
}

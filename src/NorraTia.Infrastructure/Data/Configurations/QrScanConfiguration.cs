/*
 * Maps QrScan to QrScans on top of BaseEntityConfiguration and ties each scan to an organization
 * and a rolling stock item. It stores the scan's time, client details and conversion flags.
 * Composite indexes pair OrganizationId and RollingStockId with ScanDateTime for time-range
 * queries per organization or per item.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class QrScanConfiguration : BaseEntityConfiguration<QrScan>
{
    public override void Configure(EntityTypeBuilder<QrScan> builder)
    {
        base.Configure(builder);

        builder.ToTable("QrScans");

        // Properties
        builder.Property(qs => qs.OrganizationId)
            .IsRequired();

        builder.Property(qs => qs.RollingStockId)
            .IsRequired();

        // QrCodeId is plain text of up to 20 characters with no relationship configured, so the
        // database does not check it against QrCode rows.
        builder.Property(qs => qs.QrCodeId)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(qs => qs.ScanDateTime)
            .IsRequired();

        // 45 characters fits the longest text form of an IPv6 address, one that has an embedded
        // IPv4 part.
        builder.Property(qs => qs.ScannerIpAddress)
            .HasMaxLength(45);

        builder.Property(qs => qs.ScannerUserAgent)
            .HasMaxLength(500);

        builder.Property(qs => qs.ScannerLocation)
            .HasMaxLength(255);

        builder.Property(qs => qs.ScanSource)
            .HasMaxLength(50);

        builder.Property(qs => qs.ScanReferrer)
            .HasMaxLength(500);

        builder.Property(qs => qs.DeviceInfo)
            .HasMaxLength(255);

        builder.Property(qs => qs.IsPublicScan)
            .IsRequired();

        builder.Property(qs => qs.ConvertedToView)
            .IsRequired();

        builder.Property(qs => qs.ConvertedToSignup)
            .IsRequired();

        // Relationships
        builder.HasOne(qs => qs.Organization)
            .WithMany()
            .HasForeignKey(qs => qs.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Restrict, here and on the organization link, means those rows cannot be deleted while
        // scans still refer to them.
        builder.HasOne(qs => qs.RollingStock)
            .WithMany()
            .HasForeignKey(qs => qs.RollingStockId)
            .OnDelete(DeleteBehavior.Restrict);

        // Indexes
        builder.HasIndex(qs => qs.QrCodeId);
        builder.HasIndex(qs => qs.ScanDateTime);
        builder.HasIndex(qs => qs.RollingStockId);
        builder.HasIndex(qs => qs.OrganizationId);
        builder.HasIndex(qs => new { qs.OrganizationId, qs.ScanDateTime });
        builder.HasIndex(qs => new { qs.RollingStockId, qs.ScanDateTime });
        // Only scans that have a ScannedByUserId enter this index, so scans without a user add no
        // entries.
        builder.HasIndex(qs => qs.ScannedByUserId)
            .HasFilter("[ScannedByUserId] IS NOT NULL");
    }
}

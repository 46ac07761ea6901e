/*
 * Maps museum scraping audit records to the MuseumScrapingAudit table with an explicit key, length
 * limits on names, URLs and user fields, and database defaults for the status columns; it defines
 * no indexes or relationships.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Interfaces;

namespace NorraTia.Infrastructure.Data.Configurations;

public class MuseumScrapingAuditConfiguration : IEntityTypeConfiguration<MuseumScrapingAudit>
{
    public void Configure(EntityTypeBuilder<MuseumScrapingAudit> builder)
    {
        builder.ToTable("MuseumScrapingAudit");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.MuseumName)
            .IsRequired()
            .HasMaxLength(500);

        builder.Property(e => e.Country)
            .IsRequired()
            .HasMaxLength(100);

        // URL columns allow up to 2000 characters, and RosterUrl is the only one of the two that
        // may be null.
        builder.Property(e => e.BaseUrl)
            .IsRequired()
            .HasMaxLength(2000);

        builder.Property(e => e.RosterUrl)
            .HasMaxLength(2000);

        // Priority, WebsiteStatus and RobotsStatus are required, yet a null value on insert is
        // filled by the database default, MEDIUM or UNKNOWN.
        builder.Property(e => e.Priority)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("MEDIUM");

        builder.Property(e => e.WebsiteStatus)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("UNKNOWN");

        builder.Property(e => e.RobotsStatus)
            .IsRequired()
            .HasMaxLength(100)
            .HasDefaultValue("UNKNOWN");

        builder.Property(e => e.LastVerifiedBy)
            .HasMaxLength(256);

        builder.Property(e => e.VerificationMethod)
            .HasMaxLength(100);

        builder.Property(e => e.CreatedBy)
            .HasMaxLength(256);

        builder.Property(e => e.UpdatedBy)
            .HasMaxLength(256);
    }
}

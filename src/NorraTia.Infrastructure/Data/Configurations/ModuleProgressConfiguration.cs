using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Interfaces;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// One row tracks a user's progress on one module within one certificate.
/// </summary>
public class ModuleProgressConfiguration : BaseEntityConfiguration<ModuleProgress>
{
    public override void Configure(EntityTypeBuilder<ModuleProgress> builder)
    {
        base.Configure(builder);

        // The default is stored as the string "NotStarted" because of the conversion; every status
        // name must fit in 20 characters.
        builder.ToTable("ModuleProgress");

        builder.Property(c => c.CertificateId).IsRequired();
        builder.Property(c => c.ModuleId).IsRequired();
        builder.Property(c => c.UserId).IsRequired();

        // Status enum stored as string with max length 20
        builder.Property(c => c.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(ModuleProgressStatus.NotStarted);

        builder.Property(c => c.TimeSpentSeconds)
            .HasDefaultValue(0);

        builder.Property(c => c.VideoPositionSeconds)
            .HasDefaultValue(0);

        // Precision 5,2 holds values up to 999.99, so 100.00 percent fits with room to spare.
        builder.Property(c => c.VideoCompletionPercent)
            .HasPrecision(5, 2)
            .HasDefaultValue(0m);

        builder.Property(c => c.KnowledgeCheckAttempts)
            .HasDefaultValue(0);

        // No default, so a module without a scored knowledge check keeps a null score.
        builder.Property(c => c.KnowledgeCheckScore)
            .HasPrecision(5, 2);

        // Composite unique index on CertificateId + ModuleId (upsert key)
        builder.HasIndex(c => new { c.CertificateId, c.ModuleId })
            .IsUnique();

        // Composite index on CertificateId + Status for fast filtering
        builder.HasIndex(c => new { c.CertificateId, c.Status });

        // Composite index on UserId + LastAccessedAt for dashboard queries
        builder.HasIndex(c => new { c.UserId, c.LastAccessedAt });

        // Index on UserId + Status for user-centric lookups
        builder.HasIndex(c => new { c.UserId, c.Status });

        // Index on LastAccessedAt for "Continue Learning" queries
        builder.HasIndex(c => c.LastAccessedAt);

        // FK to Certificate
        builder.HasOne(c => c.Certificate)
            .WithMany(cert => cert.ModuleProgress)
            .HasForeignKey(c => c.CertificateId)
            .OnDelete(DeleteBehavior.Restrict);

        // FK to CertificationModule
        builder.HasOne(c => c.Module)
            .WithMany(m => m.Progress)
            .HasForeignKey(c => c.ModuleId)
            .OnDelete(DeleteBehavior.Restrict);

        // FK to ApplicationUser
        builder.HasOne(c => c.User)
            .WithMany()
            .HasForeignKey(c => c.UserId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

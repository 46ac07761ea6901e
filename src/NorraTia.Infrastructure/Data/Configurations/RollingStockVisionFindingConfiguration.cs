using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="RollingStockVisionFinding"/>:
/// <list type="bullet">
///   <item>Required scalar columns (<c>IsRequired</c>).</item>
///   <item>The <c>(OrganizationId, RollingStockId)</c> and <c>(RollingStockId)</c> indexes filtered
///         to non-deleted rows. Both are non-unique.</item>
///   <item>The FK to <see cref="RollingStock"/> with <see cref="DeleteBehavior.Cascade"/> — findings
///         are children of the car, so a hard-deleted car takes its findings with it.</item>
/// </list>
/// </summary>
public class RollingStockVisionFindingConfiguration : BaseEntityConfiguration<RollingStockVisionFinding>
{
    public override void Configure(EntityTypeBuilder<RollingStockVisionFinding> builder)
    {
        // Runs first so the settings below override any base setting for the same column.
        base.Configure(builder);

        builder.ToTable("RollingStockVisionFindings");

        builder.Property(f => f.OrganizationId).IsRequired();
        builder.Property(f => f.RollingStockId).IsRequired();
        // Stored as the enum's integer value, so renumbering or reordering FindingType members
        // changes what existing rows mean.
        builder.Property(f => f.FindingType).IsRequired().HasConversion<int>();
        builder.Property(f => f.Text).IsRequired().HasMaxLength(1000);

        // Both indexes skip soft-deleted findings, so only queries that also filter on DeletedAt
        // IS NULL can use them.
        builder.HasIndex(f => f.RollingStockId)
            .HasFilter("\"DeletedAt\" IS NULL");
        builder.HasIndex(f => new { f.OrganizationId, f.RollingStockId })
            .HasFilter("\"DeletedAt\" IS NULL");

        // Cascade acts only when a car row is actually removed. Setting DeletedAt on a car leaves
        // its findings untouched.
        builder.HasOne(f => f.RollingStock)
            .WithMany(rs => rs.VisionFindings)
            .HasForeignKey(f => f.RollingStockId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

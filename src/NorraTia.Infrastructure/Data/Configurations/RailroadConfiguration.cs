/*
 * Maps Railroad rows to the Railroads table in the default schema, with an explicit key, length
 * limits, database defaults, and plain, unfiltered indexes on name, reporting mark, active flag
 * and sort order.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration for Railroad entity.
/// </summary>
public class RailroadConfiguration : IEntityTypeConfiguration<Railroad>
{
    /// <summary>
    /// Implements the interface directly rather than the base class, so there is no base call and
    /// no soft-delete query filter, and every row is visible to queries.
    /// </summary>
    public void Configure(EntityTypeBuilder<Railroad> builder)
    {
        builder.ToTable("Railroads");

        builder.HasKey(r => r.Id);

        builder.Property(r => r.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(r => r.ReportingMark)
            .HasMaxLength(10);

        builder.Property(r => r.Type)
            .HasMaxLength(50);

        builder.Property(r => r.Region)
            .HasMaxLength(100);

        builder.Property(r => r.Era)
            .HasMaxLength(100);

        builder.Property(r => r.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(r => r.SortOrder)
            .IsRequired()
            .HasDefaultValue(0);

        builder.HasIndex(r => r.Name);
        builder.HasIndex(r => r.ReportingMark);
        builder.HasIndex(r => r.IsActive);
        builder.HasIndex(r => r.SortOrder);
    }
}

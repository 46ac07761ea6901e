/*
 * Maps scales to the Scales table with its own key setup instead of the shared base configuration,
 * so none of its indexes carry soft-delete filters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for Scale entity
/// Defines database schema, indexes, and constraints
/// </summary>
public class ScaleConfiguration : IEntityTypeConfiguration<Scale>
{
    public void Configure(EntityTypeBuilder<Scale> builder)
    {
        // Table name
        builder.ToTable("Scales");

        // Primary key
        builder.HasKey(s => s.Id);

        // Properties
        builder.Property(s => s.Name).IsRequired().HasMaxLength(50);
        builder.Property(s => s.Ratio).HasMaxLength(20);
        builder.Property(s => s.Gauge).HasMaxLength(20);
        builder.Property(s => s.ModelSize).HasMaxLength(50);
        // Defaults let an insert omit IsPopular and SortOrder, which then store false and 0.
        builder.Property(s => s.IsPopular).IsRequired().HasDefaultValue(false);
        builder.Property(s => s.SortOrder).IsRequired().HasDefaultValue(0);

        // Indexes
        builder.HasIndex(s => s.Name).IsUnique();
        builder.HasIndex(s => s.IsPopular);
        builder.HasIndex(s => s.SortOrder);
    }
}

/*
 * Maps feature flags to FeatureFlags and bounds the text lengths. It gives Category, Environment,
 * RolloutPercentage and IsEnabled database defaults, and a query filter hides soft-deleted rows
 * from every LINQ query.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class FeatureFlagConfiguration : IEntityTypeConfiguration<FeatureFlag>
{
    public void Configure(EntityTypeBuilder<FeatureFlag> builder)
    {
        builder.ToTable("FeatureFlags");

        builder.HasKey(f => f.Id);

        // Key is a unique stable identifier
        builder.Property(f => f.Key)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(f => f.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(f => f.Description)
            .HasMaxLength(1000);

        // The database fills in a default when EF sends no value for the column, so a row inserted
        // that way gets "Core".
        builder.Property(f => f.Category)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Core");

        builder.Property(f => f.Environment)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("All");

        builder.Property(f => f.RolloutPercentage)
            .HasDefaultValue(0);

        builder.Property(f => f.IsEnabled)
            .HasDefaultValue(false);

        // Unique per key (excludes soft-deleted rows)
        builder.HasIndex(f => f.Key)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // The Category and IsEnabled indexes skip soft-deleted rows, which matches the query
        // filter below.
        builder.HasIndex(f => f.Category)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(f => f.IsEnabled)
            .HasFilter("[DeletedAt] IS NULL");

        // Soft delete query filter
        builder.HasQueryFilter(f => f.DeletedAt == null);
    }
}

/*
 * Maps experiment metrics to ExperimentMetrics with their own key and fixes decimal precision:
 * Cost keeps six decimal places and up to twelve integer digits, and SuccessScore holds values up
 * to 999.99.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class ExperimentMetricConfiguration : IEntityTypeConfiguration<ExperimentMetric>
{
    public void Configure(EntityTypeBuilder<ExperimentMetric> builder)
    {
        builder.ToTable("ExperimentMetrics");

        builder.HasKey(p => p.Id);

        builder.Property(p => p.Cost)
            .HasPrecision(18, 6)
            .IsRequired();

        builder.Property(p => p.SuccessScore)
            .HasPrecision(5, 2);
    }
}

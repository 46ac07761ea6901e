/*
 * Maps PromptExperiment to PromptExperiments and fixes the precision of its two statistical
 * decimals. All other columns follow EF Core conventions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PromptExperimentConfiguration : IEntityTypeConfiguration<PromptExperiment>
{
    public void Configure(EntityTypeBuilder<PromptExperiment> builder)
    {
        builder.ToTable("PromptExperiments");
        
        builder.HasKey(p => p.Id);
        
        // Precision (5,4) keeps four decimals, so 0.95 is stored as 0.9500. A value left at 0 on
        // insert takes the 0.95 default.
        builder.Property(p => p.ConfidenceLevel)
            .HasPrecision(5, 4)
            .HasDefaultValue(0.95m)
            .IsRequired();
        
        builder.Property(p => p.StatisticalSignificance)
            .HasPrecision(10, 8);
    }
}

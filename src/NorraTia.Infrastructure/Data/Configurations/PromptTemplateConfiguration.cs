/*
 * Maps PromptTemplate to PromptTemplates and sets the decimal precision of its cost and
 * success-rate columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PromptTemplateConfiguration : IEntityTypeConfiguration<PromptTemplate>
{
    public void Configure(EntityTypeBuilder<PromptTemplate> builder)
    {
        builder.ToTable("PromptTemplates");
        
        builder.HasKey(p => p.Id);
        
        builder.Property(p => p.EstimatedCost)
            .HasPrecision(18, 6)
            .IsRequired();
        
        // Scale 2 keeps two decimals, so values up to 999.99 fit and a value such as 0.8765 loses
        // its digits beyond two decimals.
        builder.Property(p => p.SuccessRate)
            .HasPrecision(5, 2);
    }
}

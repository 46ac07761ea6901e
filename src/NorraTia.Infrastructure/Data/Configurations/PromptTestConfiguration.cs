/*
 * Maps PromptTest to PromptTests with Cost at precision (18,6): twelve integer digits and six
 * decimals, so an amount such as 0.000125 keeps full detail.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PromptTestConfiguration : IEntityTypeConfiguration<PromptTest>
{
    public void Configure(EntityTypeBuilder<PromptTest> builder)
    {
        builder.ToTable("PromptTests");
        
        builder.HasKey(p => p.Id);
        
        builder.Property(p => p.Cost)
            .HasPrecision(18, 6);
    }
}

/*
 * Maps the rolling-stock subtype entity to the RollingStockSubTypes table, with its key, required
 * and length-capped text columns, and two indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class RollingStockSubTypeConfiguration : IEntityTypeConfiguration<RollingStockSubType>
{
    public void Configure(EntityTypeBuilder<RollingStockSubType> builder)
    {
        builder.ToTable("RollingStockSubTypes");
        builder.HasKey(s => s.Id);

        builder.Property(s => s.Code).IsRequired().HasMaxLength(50);
        builder.Property(s => s.Name).IsRequired().HasMaxLength(100);
        builder.Property(s => s.Description).HasMaxLength(500);
        builder.Property(s => s.AarCode).HasMaxLength(10);
        builder.Property(s => s.UicCode).HasMaxLength(10);
        builder.Property(s => s.Region).HasMaxLength(50);
        builder.Property(s => s.CreatedBy).HasMaxLength(256);

        // Unique, so saving a second subtype with an existing Code fails in the database.
        builder.HasIndex(s => s.Code).IsUnique();
        // Only rows where IsActive is 1 enter this index, so category lookups that include
        // inactive subtypes can't be served by it alone.
        builder.HasIndex(s => s.CategoryId).HasFilter("[IsActive] = 1");
    }
}

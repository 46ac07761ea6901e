/*
 * Maps the Manufacturer entity to the Manufacturers table, with its key, text lengths, defaults
 * and lookup indexes. It implements IEntityTypeConfiguration directly rather than using a shared
 * base configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class ManufacturerConfiguration : IEntityTypeConfiguration<Manufacturer>
{
    public void Configure(EntityTypeBuilder<Manufacturer> builder)
    {
        builder.ToTable("Manufacturers");

        // Primary key
        builder.HasKey(m => m.Id);

        // Properties
        builder.Property(m => m.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(m => m.Code)
            .HasMaxLength(50);

        builder.Property(m => m.LogoUrl)
            .HasMaxLength(500);

        builder.Property(m => m.Country)
            .HasMaxLength(100);

        builder.Property(m => m.Website)
            .HasMaxLength(500);

        // EF takes the database default of true as the unset value, so an explicit false is still inserted.
        builder.Property(m => m.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        // The default of 0 equals the int CLR default, so an unset and an explicit 0 both store 0.
        builder.Property(m => m.SortOrder)
            .IsRequired()
            .HasDefaultValue(0);

        // Indexes
        builder.HasIndex(m => m.Name);
        builder.HasIndex(m => m.Code);
        builder.HasIndex(m => m.IsActive);
        builder.HasIndex(m => m.SortOrder);
    }
}

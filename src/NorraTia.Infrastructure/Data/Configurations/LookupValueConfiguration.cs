/*
 * Maps lookup values to the LookupValues table, each belonging to one lookup type through
 * LookupTypeId. The unique index on LookupTypeId plus Code lets the same Code appear under
 * different types but only once within one type. For example, two types may each hold a value with
 * the same code, but a second one under the same type fails on save. Deletes are restricted,
 * matching LookupTypeConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework Core configuration for the LookupValue entity.
/// </summary>
public class LookupValueConfiguration : IEntityTypeConfiguration<LookupValue>
{
    public void Configure(EntityTypeBuilder<LookupValue> builder)
    {
        builder.ToTable("LookupValues");

        builder.HasKey(lv => lv.Id);

        builder.Property(lv => lv.Code)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(lv => lv.DisplayValue)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(lv => lv.Description)
            .HasMaxLength(500);

        builder.Property(lv => lv.NumericValue)
            .IsRequired();

        builder.Property(lv => lv.DisplayOrder)
            .IsRequired();

        builder.Property(lv => lv.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(lv => lv.IsSystem)
            .IsRequired()
            .HasDefaultValue(false);

        // Translations and Metadata get nvarchar(max), a SQL Server column type with no length
        // cap, which ties these two columns to that provider.
        builder.Property(lv => lv.Translations)
            .HasColumnType("nvarchar(max)");

        builder.Property(lv => lv.Metadata)
            .HasColumnType("nvarchar(max)");

        // Configure relationship with LookupType
        builder.HasOne(lv => lv.LookupType)
            .WithMany(lt => lt.Values)
            .HasForeignKey(lv => lv.LookupTypeId)
            .OnDelete(DeleteBehavior.Restrict);

        // Unique constraint on LookupType + Code combination
        builder.HasIndex(lv => new { lv.LookupTypeId, lv.Code })
            .IsUnique();

        // Index for queries filtering active values
        builder.HasIndex(lv => lv.IsActive);
    }
}

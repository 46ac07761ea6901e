/*
 * Maps lookup types to the LookupTypes table. Each type has an Id key and a required Code of up to
 * 50 characters, kept distinct across all types by a unique index. Name and Description have
 * length limits, and IsActive, DisplayOrder and IsUserEditable get database defaults. Each type
 * owns many lookup values through LookupTypeId with Restrict delete, so a type that still has
 * values cannot be deleted until they are gone. LookupValueConfiguration declares the same link
 * from the value side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework Core configuration for the LookupType entity.
/// </summary>
public class LookupTypeConfiguration : IEntityTypeConfiguration<LookupType>
{
    public void Configure(EntityTypeBuilder<LookupType> builder)
    {
        builder.ToTable("LookupTypes");

        builder.HasKey(lt => lt.Id);

        builder.Property(lt => lt.Code)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(lt => lt.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(lt => lt.Description)
            .HasMaxLength(500);

        builder.Property(lt => lt.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(lt => lt.DisplayOrder)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(lt => lt.IsUserEditable)
            .IsRequired()
            .HasDefaultValue(true);

        // Configure relationship with LookupValues
        builder.HasMany(lt => lt.Values)
            .WithOne(lv => lv.LookupType)
            .HasForeignKey(lv => lv.LookupTypeId)
            .OnDelete(DeleteBehavior.Restrict);

        // Unique constraint on Code
        builder.HasIndex(lt => lt.Code)
            .IsUnique();

        // Index for queries filtering active types
        builder.HasIndex(lt => lt.IsActive);
    }
}

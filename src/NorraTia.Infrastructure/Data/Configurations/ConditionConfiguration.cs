using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for the Condition lookup entity.
///
/// NOTE: NOT extending BaseEntityConfiguration. Condition is a static lookup
/// table keyed on `Id` (HasKey(c => c.Id)) without the soft-delete query filter.
///
/// Cross-org by design — conditions are universal codes, NOT org-isolated.
/// </summary>
public class ConditionConfiguration : IEntityTypeConfiguration<Condition>
{
    public void Configure(EntityTypeBuilder<Condition> builder)
    {
        builder.ToTable("Conditions");

        // Plain key with no soft-delete filter, so every row is always visible to queries.
        builder.HasKey(c => c.Id);

        builder.Property(c => c.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(c => c.Code)
            .IsRequired()
            .HasMaxLength(10);

        builder.Property(c => c.Description)
            .HasMaxLength(500);

        // A default of 0 lets inserts omit the modifier without changing value.
        builder.Property(c => c.ValueModifier)
            .IsRequired()
            .HasDefaultValue(0); // net-neutral default

        builder.Property(c => c.SortOrder)
            .IsRequired()
            .HasDefaultValue(0);

        // Code is the unique lookup handle across all organizations; Name is indexed but may
        // repeat.
        builder.HasIndex(c => c.Code).IsUnique();
        builder.HasIndex(c => c.Name);
        builder.HasIndex(c => c.SortOrder);
    }
}

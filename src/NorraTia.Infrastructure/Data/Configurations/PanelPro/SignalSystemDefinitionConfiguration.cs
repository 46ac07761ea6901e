/*
 * Maps SignalSystemDefinition to panel.SignalSystemDefinitions and makes it the parent of its
 * aspect definitions and appearance maps. System names are unique across the whole table, while
 * Country and IsBuiltIn get plain indexes for filtering.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.PanelPro;

namespace NorraTia.Infrastructure.Data.Configurations.PanelPro;

/// <summary>
/// EF Core configuration for <see cref="SignalSystemDefinition"/>.
/// Maps to <c>panel.SignalSystemDefinitions</c> table.
/// </summary>
public class SignalSystemDefinitionConfiguration : BaseEntityConfiguration<SignalSystemDefinition>
{
    public override void Configure(EntityTypeBuilder<SignalSystemDefinition> builder)
    {
        base.Configure(builder);

        builder.ToTable("SignalSystemDefinitions", "panel");

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(e => e.Description)
            .HasMaxLength(2000);

        // Country holds at most 10 characters and may be left null because it is not marked
        // required.
        builder.Property(e => e.Country)
            .HasMaxLength(10);

        builder.Property(e => e.Year)
            .IsRequired();

        builder.Property(e => e.IsBuiltIn)
            .IsRequired()
            .HasDefaultValue(false);

        // Indexes
        builder.HasIndex(e => e.Name)
            .IsUnique();
        builder.HasIndex(e => e.Country);
        builder.HasIndex(e => e.IsBuiltIn);

        // Relationships
        builder.HasMany(e => e.Aspects)
            .WithOne(a => a.SignalSystem)
            .HasForeignKey(a => a.SignalSystemId)
            .OnDelete(DeleteBehavior.Cascade);

        // Both child collections cascade, so deleting a system also deletes its aspects and
        // appearance maps. On each child, SignalSystem is the inverse navigation.
        builder.HasMany(e => e.AppearanceMaps)
            .WithOne(m => m.SignalSystem)
            .HasForeignKey(m => m.SignalSystemId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/*
 * Maps SignalAppearanceMap to panel.SignalAppearanceMaps, where each row ties a signal system, a
 * head type and an aspect definition to a head state string and a flashing flag. The link to the
 * signal system is configured on the SignalSystemDefinition side with cascade delete. The link to
 * the aspect definition uses Restrict, so an aspect that a map still references cannot be deleted
 * by itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.PanelPro;

namespace NorraTia.Infrastructure.Data.Configurations.PanelPro;

/// <summary>
/// EF Core configuration for <see cref="SignalAppearanceMap"/>.
/// Maps to <c>panel.SignalAppearanceMaps</c> table.
/// </summary>
public class SignalAppearanceMapConfiguration : BaseEntityConfiguration<SignalAppearanceMap>
{
    public override void Configure(EntityTypeBuilder<SignalAppearanceMap> builder)
    {
        base.Configure(builder);

        builder.ToTable("SignalAppearanceMaps", "panel");

        builder.Property(e => e.SignalSystemId)
            .IsRequired();

        builder.Property(e => e.SignalHeadType)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(e => e.AspectDefinitionId)
            .IsRequired();

        builder.Property(e => e.HeadState)
            .IsRequired()
            .HasMaxLength(2000);

        builder.Property(e => e.IsFlashing)
            .IsRequired()
            .HasDefaultValue(false);

        // Indexes
        builder.HasIndex(e => e.SignalSystemId);
        builder.HasIndex(e => e.AspectDefinitionId);
        // At most one row may exist per system, head type and aspect; saving a second row with the
        // same three values fails with a database unique-key error.
        builder.HasIndex(e => new { e.SignalSystemId, e.SignalHeadType, e.AspectDefinitionId })
            .IsUnique();

        // Relationships
        builder.HasOne(e => e.AspectDefinition)
            .WithMany()
            .HasForeignKey(e => e.AspectDefinitionId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

/*
 * Maps SignalAspectDefinition to panel.SignalAspectDefinitions. It bounds the text and SVG
 * lengths, defaults speed limit and sort order to zero, and indexes aspects within their signal
 * system.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.PanelPro;

namespace NorraTia.Infrastructure.Data.Configurations.PanelPro;

/// <summary>
/// EF Core configuration for <see cref="SignalAspectDefinition"/>.
/// Maps to <c>panel.SignalAspectDefinitions</c> table.
/// </summary>
public class SignalAspectDefinitionConfiguration : BaseEntityConfiguration<SignalAspectDefinition>
{
    public override void Configure(EntityTypeBuilder<SignalAspectDefinition> builder)
    {
        base.Configure(builder);

        builder.ToTable("SignalAspectDefinitions", "panel");

        builder.Property(e => e.SignalSystemId)
            .IsRequired();

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(e => e.Indication)
            .HasMaxLength(500);

        builder.Property(e => e.SpeedLimit)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(e => e.SortOrder)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(e => e.IconSvg)
            .HasMaxLength(10000);

        // Indexes
        builder.HasIndex(e => e.SignalSystemId);
        // Aspect names are unique only within one signal system, so two systems may each define an
        // aspect with the same name.
        builder.HasIndex(e => new { e.SignalSystemId, e.Name })
            .IsUnique();
        // Supports listing one system's aspects by SortOrder, and duplicate sort values are
        // allowed.
        builder.HasIndex(e => new { e.SignalSystemId, e.SortOrder });
    }
}

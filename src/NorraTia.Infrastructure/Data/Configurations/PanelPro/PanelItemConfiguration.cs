using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.Domain.Enums.PanelPro;

namespace NorraTia.Infrastructure.Data.Configurations.PanelPro;

/// <summary>
/// Entity Framework configuration for the <see cref="PanelItem"/> entity.
/// </summary>
public class PanelItemConfiguration : BaseEntityConfiguration<PanelItem>
{
    public override void Configure(EntityTypeBuilder<PanelItem> builder)
    {
        // Base settings run first so the table and column rules below take precedence.
        base.Configure(builder);

        builder.ToTable("PanelItems", "panel");

        // Core properties
        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.PanelDefinitionId).IsRequired();
        // The enum is stored as an integer, so existing rows depend on the current numbering of
        // PanelItemType.
        builder.Property(e => e.PanelItemType).HasConversion<int>();

        // Optional layer FK
        builder.Property(e => e.PanelLayerId);

        // Geometry — decimal precision for pixel-level positioning
        builder.Property(e => e.X).HasPrecision(10, 4);
        builder.Property(e => e.Y).HasPrecision(10, 4);
        builder.Property(e => e.Width).HasPrecision(10, 4);
        builder.Property(e => e.Height).HasPrecision(10, 4);
        builder.Property(e => e.Rotation).HasPrecision(10, 4);

        // Rendering order
        builder.Property(e => e.ZIndex).IsRequired().HasDefaultValue(0);

        // Nullable bindings
        builder.Property(e => e.BoundTurnoutId);
        builder.Property(e => e.BoundSensorId);
        builder.Property(e => e.BoundBlockId);
        builder.Property(e => e.BoundSignalId);

        // JSON blob columns — capped at max to prevent runaway payloads
        builder.Property(e => e.VisualPropertiesJson).HasMaxLength(8000);

        // Display / interaction
        builder.Property(e => e.Label).HasMaxLength(500);
        builder.Property(e => e.IsLocked).IsRequired().HasDefaultValue(false);
        builder.Property(e => e.IsVisible).IsRequired().HasDefaultValue(true);
        builder.Property(e => e.OnClickAction).HasMaxLength(50);
        builder.Property(e => e.OnClickParametersJson).HasMaxLength(4000);

        // Indexes
        builder.HasIndex(e => e.OrganizationId);
        // Leading with PanelDefinitionId lets this index also serve loading all items of one
        // panel.
        builder.HasIndex(e => new { e.PanelDefinitionId, e.PanelItemType });
        builder.HasIndex(e => e.PanelLayerId);
        builder.HasIndex(e => e.BoundTurnoutId);
        builder.HasIndex(e => e.BoundSensorId);
        builder.HasIndex(e => e.BoundBlockId);
        builder.HasIndex(e => e.BoundSignalId);

        // Foreign keys — no cascading delete per project convention
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // PanelDefinition → Items: Cascade (items are always children of a panel layout)
        builder.HasOne(e => e.PanelDefinition)
            .WithMany(p => p.Items)
            .HasForeignKey(e => e.PanelDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);

        // PanelLayer → Items: SetNull (deleting a layer must NOT delete items —
        // items that reference a removed layer simply lose their layer assignment)
        builder.HasOne(e => e.PanelLayer)
            .WithMany(l => l.Items)
            .HasForeignKey(e => e.PanelLayerId)
            .OnDelete(DeleteBehavior.SetNull);

        // Live-state bindings — all Restrict to prevent cycle paths in graph
        builder.HasOne(e => e.BoundTurnout)
            .WithMany()
            .HasForeignKey(e => e.BoundTurnoutId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.BoundSensor)
            .WithMany()
            .HasForeignKey(e => e.BoundSensorId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.BoundSignal)
            .WithMany()
            .HasForeignKey(e => e.BoundSignalId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

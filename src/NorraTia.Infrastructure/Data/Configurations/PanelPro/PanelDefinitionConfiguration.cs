using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.Domain.Enums.PanelPro;

namespace NorraTia.Infrastructure.Data.Configurations.PanelPro;

/// <summary>
/// Entity Framework configuration for the <see cref="PanelDefinition"/> entity.
/// </summary>
public class PanelDefinitionConfiguration : BaseEntityConfiguration<PanelDefinition>
{
    public override void Configure(EntityTypeBuilder<PanelDefinition> builder)
    {
        // Base settings run first so the table and column rules below take precedence.
        base.Configure(builder);

        builder.ToTable("PanelDefinitions", "panel");

        // Core properties
        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.LayoutId).IsRequired();
        builder.Property(e => e.Name).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Description).HasMaxLength(2000);
        // The enum is stored as its integer value, so reordering or renumbering PanelType members
        // changes the meaning of saved rows.
        builder.Property(e => e.PanelType).HasConversion<int>();

        // Canvas geometry
        builder.Property(e => e.CanvasWidth).IsRequired().HasDefaultValue(1920);
        // With no values supplied, a new canvas is 1920 by 1080, a 16:9 area.
        builder.Property(e => e.CanvasHeight).IsRequired().HasDefaultValue(1080);

        // Background
        builder.Property(e => e.BackgroundColor).HasMaxLength(50).HasDefaultValue("#1a1a2e");
        builder.Property(e => e.BackgroundImageUrl).HasMaxLength(2000);

        // Grid / snap settings
        builder.Property(e => e.GridSize).IsRequired().HasDefaultValue(20);
        builder.Property(e => e.SnapToGrid).IsRequired().HasDefaultValue(true);
        builder.Property(e => e.ShowGrid).IsRequired().HasDefaultValue(true);

        // Ordering + default flag
        builder.Property(e => e.SortOrder).IsRequired().HasDefaultValue(0);
        builder.Property(e => e.IsDefault).IsRequired().HasDefaultValue(false);

        // Indexes
        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.LayoutId);
        builder.HasIndex(e => new { e.LayoutId, e.SortOrder });
        // This index is not unique, so the database does not limit a layout to one default panel.
        builder.HasIndex(e => new { e.LayoutId, e.IsDefault });

        // Foreign keys — no cascading delete per project convention
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Unlike the organization link, this one uses the Layout navigation. Deleting a layout
        // with panels still fails.
        builder.HasOne(e => e.Layout)
            .WithMany()
            .HasForeignKey(e => e.LayoutId)
            .OnDelete(DeleteBehavior.Restrict);

        // Navigation: Items — Cascade (panel definition removal cleans up all items)
        builder.HasMany(e => e.Items)
            .WithOne(i => i.PanelDefinition)
            .HasForeignKey(i => i.PanelDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);

        // Navigation: Layers — Cascade (panel definition removal removes layers —
        // their items are SetNull per the PanelItem config)
        builder.HasMany(e => e.Layers)
            .WithOne(l => l.PanelDefinition)
            .HasForeignKey(l => l.PanelDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

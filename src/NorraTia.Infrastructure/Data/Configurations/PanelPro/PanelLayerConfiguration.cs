/*
 * Maps PanelLayer to panel.PanelLayers with required columns, database defaults and a fixed
 * decimal precision for opacity, then links each layer to its organization and its owning panel
 * definition. The two foreign keys behave differently on delete: an organization that still has
 * layers cannot be deleted, while deleting a panel definition removes its layers with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.PanelPro;

namespace NorraTia.Infrastructure.Data.Configurations.PanelPro;

/// <summary>
/// EF Core configuration for <see cref="PanelLayer"/>.
/// Maps to <c>panel.PanelLayers</c> table.
/// </summary>
public class PanelLayerConfiguration : BaseEntityConfiguration<PanelLayer>
{
    public override void Configure(EntityTypeBuilder<PanelLayer> builder)
    {
        base.Configure(builder);

        builder.ToTable("PanelLayers", "panel");

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.PanelDefinitionId)
            .IsRequired();

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(e => e.SortOrder)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(e => e.IsVisible)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(e => e.IsLocked)
            .IsRequired()
            .HasDefaultValue(false);

        // Precision 5 with scale 2 leaves three digits before the point, so stored values range
        // from -999.99 to 999.99 and keep two decimal places.
        builder.Property(e => e.Opacity)
            .HasPrecision(5, 2)
            .HasDefaultValue(1.0m);

        // Indexes
        builder.HasIndex(e => e.OrganizationId);
        // Not unique, so two layers of one panel may share a SortOrder; the index serves reading a
        // panel's layers in order.
        builder.HasIndex(e => new { e.PanelDefinitionId, e.SortOrder });

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.PanelDefinition)
            .WithMany(p => p.Layers)
            .HasForeignKey(e => e.PanelDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

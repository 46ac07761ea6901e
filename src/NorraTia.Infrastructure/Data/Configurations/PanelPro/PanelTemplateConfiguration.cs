/*
 * Maps PanelTemplate to panel.PanelTemplates. It caps the lengths of the text columns, requires
 * the template JSON payload, defaults the track, turnout and signal counts to zero, and adds
 * non-unique indexes on panel type and name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.PanelPro;

namespace NorraTia.Infrastructure.Data.Configurations.PanelPro;

/// <summary>
/// EF Core configuration for <see cref="PanelTemplate"/>.
/// Maps to <c>panel.PanelTemplates</c> table.
/// </summary>
public class PanelTemplateConfiguration : BaseEntityConfiguration<PanelTemplate>
{
    public override void Configure(EntityTypeBuilder<PanelTemplate> builder)
    {
        base.Configure(builder);

        builder.ToTable("PanelTemplates", "panel");

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(e => e.Description)
            .HasMaxLength(2000);

        builder.Property(e => e.ThumbnailUrl)
            .HasMaxLength(2000);

        // The enum is stored as its integer value, so renumbering or reordering PanelType members
        // changes how existing rows are read back.
        builder.Property(e => e.PanelType)
            .HasConversion<int>();

        builder.Property(e => e.TemplateDataJson)
            .IsRequired();

        builder.Property(e => e.TrackCount)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(e => e.TurnoutCount)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(e => e.SignalCount)
            .IsRequired()
            .HasDefaultValue(0);

        // Indexes
        builder.HasIndex(e => e.PanelType);
        // Non-unique, so several templates may carry the same name.
        builder.HasIndex(e => e.Name);
    }
}

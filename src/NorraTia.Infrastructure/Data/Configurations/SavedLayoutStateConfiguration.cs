/*
 * Maps saved layout states to the SavedLayoutStates table; each state belongs to one layout and
 * one organization and holds its captured state as required JSON along with a fast clock time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for SavedLayoutState entity
/// </summary>
public class SavedLayoutStateConfiguration : BaseEntityConfiguration<SavedLayoutState>
{
    public override void Configure(EntityTypeBuilder<SavedLayoutState> builder)
    {
        base.Configure(builder);

        builder.ToTable("SavedLayoutStates");

        // Properties
        builder.Property(s => s.OrganizationId).IsRequired();
        builder.Property(s => s.LayoutId).IsRequired();
        builder.Property(s => s.Name).IsRequired().HasMaxLength(200);
        builder.Property(s => s.Description).HasMaxLength(1000);
        builder.Property(s => s.IsCanonical).IsRequired().HasDefaultValue(false);
        builder.Property(s => s.StateJson).IsRequired();
        builder.Property(s => s.FastClockTime).IsRequired();
        builder.Property(s => s.ThumbnailUrl).HasMaxLength(500);

        // Indexes
        builder.HasIndex(s => s.LayoutId);
        builder.HasIndex(s => s.OrganizationId);
        // Speeds lookup of a layout's canonical states; because the index is not unique, the
        // database allows several canonical rows for the same layout.
        builder.HasIndex(s => new { s.LayoutId, s.IsCanonical });

        // Relationships
        builder.HasOne<Layout>(s => s.Layout)
            .WithMany()
            .HasForeignKey(s => s.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

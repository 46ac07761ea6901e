/*
 * Maps tag values to the TagValues table, each row belonging to one tag definition and carrying
 * display text plus optional equivalent names, one of which is indexed for lookup. Deleting the
 * parent definition removes its values, but a value still used by any entity tag cannot be
 * deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class TagValueConfiguration : BaseEntityConfiguration<TagValue>
{
    public override void Configure(EntityTypeBuilder<TagValue> builder)
    {
        base.Configure(builder);

        // Table Configuration
        builder.ToTable("TagValues");

        // Properties
        builder.Property(t => t.TagDefinitionId)
            .IsRequired();

        builder.Property(t => t.Value)
            .IsRequired()
            .HasMaxLength(255)
            .HasColumnName("TagValue"); // Maps to existing database column name

        builder.Property(t => t.DisplayName)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(t => t.Description)
            .HasMaxLength(1000);

        // Each of these three equivalents is optional and capped at 255 characters; only
        // JmriEquivalent gets an index of its own.
        builder.Property(t => t.JmriEquivalent)
            .HasMaxLength(255);

        builder.Property(t => t.TrainControllerEquivalent)
            .HasMaxLength(255);

        builder.Property(t => t.ITrainEquivalent)
            .HasMaxLength(255);

        builder.Property(t => t.SortOrder)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(t => t.IsDefault)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(t => t.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        // Indexes
        builder.HasIndex(t => t.TagDefinitionId);

        builder.HasIndex(t => t.JmriEquivalent);

        // Within one definition a value text may appear once: definition 5 cannot hold "Red"
        // twice, but definitions 5 and 6 may each hold "Red".
        builder.HasIndex(t => new { t.TagDefinitionId, t.Value })
            .IsUnique();

        // Relationships
        builder.HasOne(t => t.TagDefinition)
            .WithMany(td => td.TagValues)
            .HasForeignKey(t => t.TagDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict means a value still referenced by entity tags cannot be deleted; the definition
        // link above repeats the one in the definition's configuration with the same cascade, and
        // the two must stay in agreement.
        builder.HasMany(t => t.EntityTags)
            .WithOne(et => et.TagValue)
            .HasForeignKey(et => et.TagValueId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

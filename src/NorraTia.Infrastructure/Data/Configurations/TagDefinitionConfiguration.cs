/*
 * Maps tag definitions to the TagDefinitions table, giving each column a length limit and a
 * database default and indexing the key, category and active flag. It also decides what deleting a
 * definition does to child rows: its tag values are deleted with it, while any entity tag that
 * still uses it blocks the delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class TagDefinitionConfiguration : BaseEntityConfiguration<TagDefinition>
{
    public override void Configure(EntityTypeBuilder<TagDefinition> builder)
    {
        base.Configure(builder);

        // Table Configuration
        builder.ToTable("TagDefinitions");

        // Properties
        builder.Property(t => t.TagKey)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(t => t.DisplayName)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(t => t.Description)
            .HasMaxLength(1000);

        // The database writes these defaults only when an insert leaves the column out.
        builder.Property(t => t.ValueType)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("String");

        builder.Property(t => t.AllowCustomValues)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(t => t.AllowMultiple)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(t => t.Category)
            .HasMaxLength(100);

        builder.Property(t => t.SortOrder)
            .IsRequired()
            .HasDefaultValue(0);

        // No query filter is set on this type, so inactive or system-defined definitions are still
        // returned unless a query tests these flags.
        builder.Property(t => t.IsSystemDefined)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(t => t.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        // Indexes
        builder.HasIndex(t => t.TagKey)
            .IsUnique();

        builder.HasIndex(t => t.Category);

        builder.HasIndex(t => t.IsActive);

        // Relationships
        builder.HasMany(t => t.TagValues)
            .WithOne(tv => tv.TagDefinition)
            .HasForeignKey(tv => tv.TagDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict makes deleting a definition fail while entity tags reference it; because the
        // cascade to tag values runs as well and TagValue restricts its own entity tags, a
        // definition whose values are in use cannot be deleted either.
        builder.HasMany(t => t.EntityTags)
            .WithOne(et => et.TagDefinition)
            .HasForeignKey(et => et.TagDefinitionId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

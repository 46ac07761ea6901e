/*
 * Maps PuzzleTemplate to PuzzleTemplates on top of BaseEntityConfiguration, whose Configure runs
 * first so that settings here win where they overlap. IsScenarioTemplate gets no column, so LINQ
 * queries that filter on it cannot be translated to SQL. Slug with Version is unique only among
 * rows whose DeletedAt is null. Once the row for version 2 of a slug has DeletedAt set, a new row
 * with that slug and version 2 can be inserted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PuzzleTemplateConfiguration : BaseEntityConfiguration<PuzzleTemplate>
{
    public override void Configure(EntityTypeBuilder<PuzzleTemplate> builder)
    {
        base.Configure(builder);

        builder.ToTable("PuzzleTemplates");

        // Properties
        builder.Property(e => e.Slug)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(e => e.Version)
            .IsRequired();

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(e => e.PuzzleType)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(e => e.PuzzleCategory)
            .IsRequired()
            .HasMaxLength(50);

        // Description allows up to 2000 characters, more than any other text column here, and SQL
        // Server rejects a longer value on save.
        builder.Property(e => e.Description)
            .IsRequired()
            .HasMaxLength(2000);

        builder.Property(e => e.Author)
            .HasMaxLength(255);

        builder.Property(e => e.SourceReference)
            .HasMaxLength(500);

        builder.Property(e => e.BaseLayoutJson)
            .IsRequired();

        builder.Property(e => e.BaseParMoves)
            .IsRequired();

        builder.Property(e => e.BaseTargetTimeSeconds)
            .IsRequired();

        builder.Property(e => e.ApprovedBy)
            .HasMaxLength(255);

        builder.Property(e => e.ThumbnailUrl)
            .HasMaxLength(500);

        builder.Property(e => e.Tags)
            .HasMaxLength(500);

        builder.Property(e => e.EraCode)
            .HasMaxLength(20);

        builder.Property(e => e.EpisodeTag)
            .HasMaxLength(100);

        // Ignore computed column
        builder.Ignore(e => e.IsScenarioTemplate);

        // Indexes
        builder.HasIndex(e => new { e.Slug, e.Version })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // The same DeletedAt filter keeps rows that have DeletedAt set out of this index, which
        // serves lookups by puzzle type and active flag.
        builder.HasIndex(e => new { e.PuzzleType, e.IsActive })
            .HasFilter("[DeletedAt] IS NULL");
    }
}

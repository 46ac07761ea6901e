/*
 * Maps train description entries to their table with EF Core. The enum-valued Kind and
 * TractionType columns are stored as strings of at most 50 characters, and IsExcluded defaults to
 * false in the database. Indexes cover the organization, each entry's position within its
 * description, and the optional rolling stock and group references.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core fluent configuration for <see cref="TrainDescriptionEntry"/>.
/// Positions are unique per description, and the optional
/// <c>RollingStockId</c> and <c>GroupId</c> columns get filtered indexes.
/// </summary>
public class TrainDescriptionEntryConfiguration : BaseEntityConfiguration<TrainDescriptionEntry>
{
    public override void Configure(EntityTypeBuilder<TrainDescriptionEntry> builder)
    {
        base.Configure(builder);

        builder.ToTable("TrainDescriptionEntries");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.TrainDescriptionId).IsRequired();

        // Stored as the enum member's name rather than its number, so renaming an enum member
        // leaves existing rows holding text that no longer converts back.
        builder.Property(e => e.Kind)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(e => e.IsExcluded)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(e => e.Position).IsRequired();

        // Unlike Kind, TractionType is not marked required, so the column's nullability follows
        // the property's type.
        builder.Property(e => e.TractionType)
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.HasIndex(e => e.OrganizationId)
            .HasDatabaseName("IX_TrainDescriptionEntries_OrganizationId");

        // Uniqueness counts only rows that are not soft-deleted, so a deleted entry frees its
        // position. For example, two live entries at position 3 in the same description are
        // rejected by the database.
        builder.HasIndex(e => new { e.TrainDescriptionId, e.Position })
            .HasDatabaseName("UX_TrainDescriptionEntries_Description_Position")
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Filtering out NULLs and deleted rows limits these indexes to live entries that actually
        // reference a rolling stock item or a group.
        builder.HasIndex(e => e.RollingStockId)
            .HasDatabaseName("IX_TrainDescriptionEntries_RollingStockId")
            .HasFilter("[RollingStockId] IS NOT NULL AND [DeletedAt] IS NULL");

        builder.HasIndex(e => e.GroupId)
            .HasDatabaseName("IX_TrainDescriptionEntries_GroupId")
            .HasFilter("[GroupId] IS NOT NULL AND [DeletedAt] IS NULL");
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework Core configuration for the HIS Layer 2 CausalRule
/// table.
///
/// <para>
/// Index strategy: the engine looks rules up by bridge kind, status and
/// trigger kind among non-deleted rows. The (BridgeKind, Status) composite
/// lets SQL Server use an index seek + range scan instead of a table
/// scan once the table grows past the seed-set scale. OrganizationId has
/// a filtered index over non-null, non-deleted rows.
/// </para>
/// </summary>
public class CausalRuleConfiguration : BaseEntityConfiguration<CausalRule>
{
    public override void Configure(EntityTypeBuilder<CausalRule> builder)
    {
        // Base mapping first, so the overrides below build on it.
        base.Configure(builder);

        builder.ToTable("CausalRules", "dbo");

        builder.Property(e => e.Slug).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Version).IsRequired();
        builder.Property(e => e.PublisherCode).IsRequired().HasMaxLength(64);

        // Enums stored as strings for query legibility.
        builder.Property(e => e.BridgeKind)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);
        // Both era bounds are optional, so a null bound leaves that side of the era range open.
        builder.Property(e => e.EraMin).HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.EraMax).HasConversion<string>().HasMaxLength(32);

        builder.Property(e => e.AppliesToJson).IsRequired();

        builder.Property(e => e.TriggerKind)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);
        builder.Property(e => e.TriggerSpecJson).IsRequired();

        // decimal(5,4) allows up to 9.9999 with four places, so a probability of 0.1234 is stored
        // exactly.
        builder.Property(e => e.Probability)
            .IsRequired()
            .HasColumnType("decimal(5,4)");
        builder.Property(e => e.ProbabilityConditionJson);

        builder.Property(e => e.BehaviorTreeJson).IsRequired();

        // Width 16 is narrower than the 32 used for the other enums, so a value name for
        // Transparency, ResetPolicy or Status longer than 16 characters will not fit the column.
        builder.Property(e => e.Transparency)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(16);
        builder.Property(e => e.ResetPolicy)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(16);

        builder.Property(e => e.Description).HasMaxLength(2000);
        builder.Property(e => e.CitationJson);

        builder.Property(e => e.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(16);

        builder.Property(e => e.OrganizationId);

        // (Slug, Version) is unique among non-deleted rows; the unique
        // constraint enforces it at the DB layer.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        // Filtered on DeletedAt, so soft-deleting a rule lets the same Slug and Version be
        // inserted again.
        builder.HasIndex(e => new { e.Slug, e.Version })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        // BridgeKind is the leading column, so a query filtering on Status alone cannot seek on
        // this index.
        builder.HasIndex(e => new { e.BridgeKind, e.Status })
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.TriggerKind).HasFilter("[DeletedAt] IS NULL");
        // Rules with a null OrganizationId are left out of this index as well as deleted ones.
        builder.HasIndex(e => e.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL AND [OrganizationId] IS NOT NULL");

        // Soft-delete: hide deleted rows from queries by default; a caller
        // can opt out via IgnoreQueryFilters().
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

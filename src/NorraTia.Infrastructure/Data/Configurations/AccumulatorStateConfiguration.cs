/*
 * Maps the AccumulatorState entity to the dbo.AccumulatorStates table, adding column rules, lookup
 * indexes and a soft-delete query filter on top of the shared base configuration. Every index
 * skips rows that have a DeletedAt value, which matches the query filter.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations;

public class AccumulatorStateConfiguration : BaseEntityConfiguration<AccumulatorState>

{

    public override void Configure(EntityTypeBuilder<AccumulatorState> builder)
    {
        base.Configure(builder);

        builder.ToTable("AccumulatorStates", "dbo");

        builder.Property(e => e.OrganizationId);

        builder.Property(e => e.Key)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(e => e.Scope)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(16);

        builder.Property(e => e.EntityType)
            .HasMaxLength(100);

        builder.Property(e => e.Value)
            .IsRequired()
            .HasColumnType("decimal(18,4)");

        builder.Property(e => e.LastUpdatedSimTime)
            .IsRequired();

        builder.Property(e => e.HistoryJson);

        // Uniqueness counts only live rows, so a soft-deleted row may keep the same PublicId as a
        // live one.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.EntityType, e.EntityId, e.Key })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.LayoutId, e.Key })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.CarrierId, e.Key })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.Key, e.Value })
            .HasFilter("[DeletedAt] IS NULL");

        // EF Core adds this condition to every query on the set, so soft-deleted rows stay hidden
        // unless a query calls IgnoreQueryFilters.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

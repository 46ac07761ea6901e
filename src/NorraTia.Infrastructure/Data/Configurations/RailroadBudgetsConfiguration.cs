/*
 * Maps budget rows to the dbo.RailroadBudgets table. Each row pairs a budget and a spent amount
 * for six categories (operations, maintenance, capital, personnel, Llm, contingency), keyed by
 * organization, railroad and fiscal quarter. Configure runs the base configuration first, then
 * declares columns, indexes and a soft-delete query filter. Every index skips rows with a
 * DeletedAt value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration for the RailroadBudgets entity.
/// </summary>
public class RailroadBudgetsConfiguration : BaseEntityConfiguration<RailroadBudgets>
{
    public override void Configure(EntityTypeBuilder<RailroadBudgets> builder)
    {
        // Runs first so the property and index settings below are applied after, and can override,
        // whatever the base class sets up.
        base.Configure(builder);

        builder.ToTable("RailroadBudgets", "dbo");

        // === Properties ===

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.RailroadId)
            .IsRequired();

        // Capped at seven characters, so a longer quarter value fails when saved.
        builder.Property(e => e.FiscalQuarter)
            .IsRequired()
            .HasMaxLength(7);

        builder.Property(e => e.OperationsBudgetMicroCents)
            .IsRequired();

        builder.Property(e => e.MaintenanceBudgetMicroCents)
            .IsRequired();

        builder.Property(e => e.CapitalBudgetMicroCents)
            .IsRequired();

        builder.Property(e => e.PersonnelBudgetMicroCents)
            .IsRequired();

        builder.Property(e => e.LlmBudgetMicroCents)
            .IsRequired();

        builder.Property(e => e.ContingencyBudgetMicroCents)
            .IsRequired();

        builder.Property(e => e.OperationsSpentMicroCents)
            .IsRequired();

        builder.Property(e => e.MaintenanceSpentMicroCents)
            .IsRequired();

        builder.Property(e => e.CapitalSpentMicroCents)
            .IsRequired();

        builder.Property(e => e.PersonnelSpentMicroCents)
            .IsRequired();

        builder.Property(e => e.LlmSpentMicroCents)
            .IsRequired();

        builder.Property(e => e.ContingencySpentMicroCents)
            .IsRequired();

        // Converted to text of at most 20 characters, so the column holds the value's string form
        // rather than a numeric code.
        builder.Property(e => e.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(e => e.ConfigJson);

        // === Indexes ===

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Allows one live budget per organization, railroad and quarter. Once a row is
        // soft-deleted, a replacement for the same quarter can be inserted without violating
        // UQ_Budget_Quarter.
        builder.HasIndex(e => new { e.OrganizationId, e.RailroadId, e.FiscalQuarter })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UQ_Budget_Quarter");

        builder.HasIndex(e => new { e.OrganizationId, e.FiscalQuarter })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.Status)
            .HasFilter("[DeletedAt] IS NULL");

        // === Query filter ===

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

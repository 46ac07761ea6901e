/*
 * Maps era maintenance policies on top of the base entity mapping, allowing one live policy per
 * era. A global query filter hides soft-deleted rows. Because the Era index skips those rows,
 * soft-deleting a policy frees its era for a new row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for <see cref="MaintenancePolicyByEra"/>. Schema-
/// qualifies the table as <c>dbo.MaintenancePolicyByEra</c>. The
/// <see cref="MaintenancePolicyByEra.Era"/> enum column is stored as a string
/// and is unique among non-deleted rows. Percentage columns use
/// <c>decimal(5,4)</c>.
/// </summary>
public class MaintenancePolicyByEraConfiguration : BaseEntityConfiguration<MaintenancePolicyByEra>
{
    public override void Configure(EntityTypeBuilder<MaintenancePolicyByEra> builder)
    {
        base.Configure(builder);

        builder.ToTable("MaintenancePolicyByEra", "dbo");

        // HasConversion<string> stores the enum member name, not its number. Renaming a member
        // leaves saved rows that no longer map back, and a name over 32 characters does not fit.
        builder.Property(e => e.Era)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(e => e.RoutineInspectionCadenceDays)
            .IsRequired();

        // decimal(5,4) allows one integer digit and four decimals, so a fraction such as 0.7500
        // fits and the largest storable value is 9.9999.
        builder.Property(e => e.RepairThresholdConditionPct)
            .IsRequired()
            .HasColumnType("decimal(5,4)");

        builder.Property(e => e.ReplaceThresholdConditionPct)
            .IsRequired()
            .HasColumnType("decimal(5,4)");

        builder.Property(e => e.ModernizationBudgetPct)
            .IsRequired()
            .HasColumnType("decimal(5,4)");

        builder.Property(e => e.ScrapValuePct)
            .IsRequired()
            .HasColumnType("decimal(5,4)");

        // MaintenancePhilosophy is also saved by enum member name, capped at 50 characters.
        builder.Property(e => e.MaintenancePhilosophy)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(e => e.PreferredSupplier)
            .HasMaxLength(100);

        builder.Property(e => e.Notes)
            .HasMaxLength(500);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.Era)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

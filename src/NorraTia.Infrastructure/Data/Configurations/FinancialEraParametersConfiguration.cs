/*
 * Maps the financial parameters for each era to dbo.FinancialEraParameters. Operating ratio bands
 * are stored as decimal(5,4) and cost inputs as required micro-cent values. At most one live row
 * exists per era, and soft-deleted rows are hidden from queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class FinancialEraParametersConfiguration : BaseEntityConfiguration<FinancialEraParameters>
{
    public override void Configure(EntityTypeBuilder<FinancialEraParameters> builder)
    {
        base.Configure(builder);

        builder.ToTable("FinancialEraParameters", "dbo");

        builder.Property(e => e.Era)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);

        // decimal(5,4) keeps four decimal places and one integer digit, so a band such as 0.8250
        // fits but a value of 10 or more does not.
        builder.Property(e => e.OperatingRatioBandGood)
            .HasColumnType("decimal(5,4)")
            .IsRequired();

        builder.Property(e => e.OperatingRatioBandTypical)
            .HasColumnType("decimal(5,4)")
            .IsRequired();

        builder.Property(e => e.OperatingRatioBandPoor)
            .HasColumnType("decimal(5,4)")
            .IsRequired();

        builder.Property(e => e.DailyCrewWageMicroCents)
            .IsRequired();

        builder.Property(e => e.FuelCostMicroCentsPerMile)
            .IsRequired();

        builder.Property(e => e.BaseMaintenanceCostMicroCentsPerUnit)
            .IsRequired();

        builder.Property(e => e.Description)
            .HasMaxLength(500);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Ensure only one parameter row per era (soft-deleted rows excluded)
        builder.HasIndex(e => e.Era)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

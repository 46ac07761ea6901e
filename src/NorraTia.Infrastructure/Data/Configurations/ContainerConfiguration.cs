/*
 * Maps Container onto dbo.Containers on top of the shared base setup, fixing ISO 6346 column
 * sizes, decimal precisions and enums stored as names. Uniqueness for PublicId and Iso6346Id is
 * checked only among rows whose DeletedAt is null. The query filter hides soft-deleted rows from
 * ordinary queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for Container with BIC/ISO 6346 specific rules.
/// </summary>
public class ContainerConfiguration : BaseEntityConfiguration<Container>
{
    public override void Configure(EntityTypeBuilder<Container> builder)
    {
        base.Configure(builder);

        builder.ToTable("Containers", schema: "dbo");

        // Eleven characters fits a full ISO 6346 number: a three-letter owner code, a category
        // letter, a six-digit serial and a check digit.
        builder.Property(e => e.Iso6346Id).IsRequired().HasMaxLength(11);
        builder.Property(e => e.OwnerOrgId).IsRequired();
        builder.Property(e => e.BicOwnerCode).IsRequired().HasMaxLength(3);
        builder.Property(e => e.SizeType).HasMaxLength(4);

        // decimal(8,2) holds at most six integer digits, so 999999.99 is the largest value that
        // fits.
        builder.Property(e => e.Length).IsRequired().HasColumnType("decimal(8,2)");
        builder.Property(e => e.Height).IsRequired().HasColumnType("decimal(8,2)");
        builder.Property(e => e.TareWeightKg).IsRequired().HasColumnType("decimal(10,2)");
        builder.Property(e => e.MaxGrossWeightKg).IsRequired().HasColumnType("decimal(10,2)");
        // Enums are stored by member name, so renaming a member leaves existing rows unreadable,
        // and names longer than 20 characters will not fit.
        builder.Property(e => e.EquipmentClass).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.OwnedSince).IsRequired();
        builder.Property(e => e.Disposition).IsRequired().HasConversion<string>().HasMaxLength(20);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // The filter lets a new container reuse the ISO number of a soft-deleted one.
        builder.HasIndex(e => e.Iso6346Id).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OwnerOrgId, e.Disposition }).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.BicOwnerCode).HasFilter("[DeletedAt] IS NULL");

        // Queries skip rows with a DeletedAt value unless they call IgnoreQueryFilters.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

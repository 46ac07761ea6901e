/*
 * Maps PromotionalCode to the PromotionalCodes table for EF Core, setting column lengths and
 * types, required columns, database-side defaults and four indexes. EF Core reads Configure while
 * it builds the model, so a change here reaches the schema only through a migration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PromotionalCodeConfiguration : IEntityTypeConfiguration<PromotionalCode>
{
    public void Configure(EntityTypeBuilder<PromotionalCode> builder)
    {
        builder.ToTable("PromotionalCodes");

        // Primary Key
        builder.HasKey(pc => pc.Id);
        // NEWSEQUENTIALID() produces ascending GUIDs, so inserted rows land at the end of the key
        // index rather than at random positions.
        builder.Property(pc => pc.Id)
            .IsRequired()
            .HasDefaultValueSql("NEWSEQUENTIALID()");

        // Properties
        builder.Property(pc => pc.Code)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(pc => pc.CouponId)
            .IsRequired()
            .HasMaxLength(100);

        // decimal(5,2) holds values up to 999.99 with two decimals, so 12.5 is stored as 12.50.
        builder.Property(pc => pc.DiscountPercent)
            .IsRequired()
            .HasColumnType("decimal(5,2)");

        builder.Property(pc => pc.Description)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(pc => pc.StartsAt)
            .IsRequired();

        builder.Property(pc => pc.ExpiresAt)
            .IsRequired();

        builder.Property(pc => pc.MaxUses)
            .IsRequired();

        builder.Property(pc => pc.UsesRemaining)
            .IsRequired();

        // EF Core treats false, the CLR default for bool, as unset on insert. An inserted false is
        // therefore not sent, and the database default of true is stored instead.
        builder.Property(pc => pc.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(pc => pc.CreatedAt)
            .IsRequired()
            .HasDefaultValueSql("SYSUTCDATETIME()");

        // SYSUTCDATETIME() fills UpdatedAt only on insert, and this mapping does not refresh it on
        // later updates.
        builder.Property(pc => pc.UpdatedAt)
            .IsRequired()
            .HasDefaultValueSql("SYSUTCDATETIME()");

        // Indexes
        builder.HasIndex(pc => pc.Code)
            .IsUnique()
            .HasDatabaseName("IX_PromotionalCodes_Code");

        // The filter keeps only active rows in this index, which keeps it small while it serves
        // lookups of active codes.
        builder.HasIndex(pc => pc.IsActive)
            .HasFilter("[IsActive] = 1")
            .HasDatabaseName("IX_PromotionalCodes_IsActive");

        builder.HasIndex(pc => pc.CouponId)
            .HasDatabaseName("IX_PromotionalCodes_CouponId");

        builder.HasIndex(pc => new { pc.StartsAt, pc.ExpiresAt })
            .HasDatabaseName("IX_PromotionalCodes_DateRange");
    }
}

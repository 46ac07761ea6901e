/*
 * Maps PromotionalCodeUsage to its table and ties each row to a PromotionalCode, an
 * ApplicationUser and an OrganizationSubscription through named foreign keys. The relationships
 * are declared with HasOne<T>().WithMany() and no navigation properties, so they exist only as
 * model and database constraints.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PromotionalCodeUsageConfiguration : IEntityTypeConfiguration<PromotionalCodeUsage>
{
    public void Configure(EntityTypeBuilder<PromotionalCodeUsage> builder)
    {
        builder.ToTable("PromotionalCodeUsage");

        // Primary Key
        builder.HasKey(pcu => pcu.Id);
        builder.Property(pcu => pcu.Id)
            .IsRequired()
            .HasDefaultValueSql("NEWSEQUENTIALID()");

        // Properties
        builder.Property(pcu => pcu.CodeId)
            .IsRequired();

        builder.Property(pcu => pcu.UsedBy)
            .IsRequired();

        builder.Property(pcu => pcu.SubscriptionId)
            .IsRequired();

        // decimal(10,2) holds amounts up to 99,999,999.99 with two decimals.
        builder.Property(pcu => pcu.DiscountAmount)
            .IsRequired()
            .HasColumnType("decimal(10,2)");

        builder.Property(pcu => pcu.UsedAt)
            .IsRequired()
            .HasDefaultValueSql("SYSUTCDATETIME()");

        // Indexes
        builder.HasIndex(pcu => pcu.CodeId)
            .HasDatabaseName("IX_PromotionalCodeUsage_CodeId");

        // None of these indexes is unique, so the schema itself lets the same user or subscription
        // have several rows for one code.
        builder.HasIndex(pcu => pcu.UsedBy)
            .HasDatabaseName("IX_PromotionalCodeUsage_UsedBy");

        builder.HasIndex(pcu => pcu.SubscriptionId)
            .HasDatabaseName("IX_PromotionalCodeUsage_SubscriptionId");

        builder.HasIndex(pcu => pcu.UsedAt)
            .HasDatabaseName("IX_PromotionalCodeUsage_UsedAt");

        // Foreign Key Relationships
        builder.HasOne<PromotionalCode>()
            .WithMany()
            .HasForeignKey(pcu => pcu.CodeId)
            .OnDelete(DeleteBehavior.Restrict)
            .HasConstraintName("FK_PromotionalCodeUsage_Code");

        // Restrict, here and on the code link above, means deleting a code, user or subscription
        // that still has usage rows fails with a constraint error. The usage history is not
        // removed.
        builder.HasOne<ApplicationUser>()
            .WithMany()
            .HasForeignKey(pcu => pcu.UsedBy)
            .OnDelete(DeleteBehavior.Restrict)
            .HasConstraintName("FK_PromotionalCodeUsage_User");

        builder.HasOne<OrganizationSubscription>()
            .WithMany()
            .HasForeignKey(pcu => pcu.SubscriptionId)
            .OnDelete(DeleteBehavior.Restrict)
            .HasConstraintName("FK_PromotionalCodeUsage_Subscription");
    }
}

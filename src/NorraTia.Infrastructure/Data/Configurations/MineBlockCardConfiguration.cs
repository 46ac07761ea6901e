/*
 * Maps mine block cards to the MineBlockCards table after the base setup. Each card requires an
 * organization, a layout and a mine industry reference. Each reference is indexed and uses
 * restrict delete, so none of those parents can be removed while cards point at them. Soft-deleted
 * cards are hidden from queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Interfaces;

namespace NorraTia.Infrastructure.Data.Configurations;

public class MineBlockCardConfiguration : BaseEntityConfiguration<MineBlockCard>
{
    public override void Configure(EntityTypeBuilder<MineBlockCard> builder)
    {
        base.Configure(builder);

        builder.ToTable("MineBlockCards");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.LayoutId).IsRequired();
        builder.Property(e => e.MineIndustryId).IsRequired();
        builder.Property(e => e.BlockIdentifier).IsRequired().HasMaxLength(50);
        builder.Property(e => e.CarType).HasMaxLength(10);
        // With a database default, EF leaves CarCount out of the insert when it holds 0, so a new
        // card saved with 0 gets 1.
        builder.Property(e => e.CarCount).IsRequired().HasDefaultValue(1);
        // A Commodity left null on insert becomes COAL in the database.
        builder.Property(e => e.Commodity).HasMaxLength(100).HasDefaultValue("COAL");

        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.LayoutId);
        builder.HasIndex(e => e.MineIndustryId);

        builder.HasOne(e => e.Organization)
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.Layout)
            .WithMany()
            .HasForeignKey(e => e.LayoutId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.MineIndustry)
            .WithMany()
            .HasForeignKey(e => e.MineIndustryId)
            .OnDelete(DeleteBehavior.Restrict);

        // Rows with DeletedAt set are left out of every query unless the filter is ignored.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

/*
 * Maps schedule groups to the ScheduleGroups table, each owned by an organization and a layout,
 * with its members linked by ScheduleGroupId.
 */
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

public class ScheduleGroupConfiguration : BaseEntityConfiguration<ScheduleGroup>
{
    public override void Configure(EntityTypeBuilder<ScheduleGroup> builder)
    {
        base.Configure(builder);

        builder.ToTable("ScheduleGroups");

        builder.Property(g => g.OrganizationId).IsRequired();
        builder.Property(g => g.LayoutId).IsRequired();
        builder.Property(g => g.Name).IsRequired().HasMaxLength(120);

        // Cascade-delete the members when the group itself is removed.
        builder.HasMany(g => g.Members)
            .WithOne()
            .HasForeignKey(m => m.ScheduleGroupId)
            .OnDelete(DeleteBehavior.Cascade);

        // Unlike the layout index, this one has no DeletedAt filter, so soft-deleted groups stay
        // in it.
        builder.HasIndex(g => g.OrganizationId)
            .HasDatabaseName("IX_ScheduleGroups_OrganizationId");

        // The cascade on members fires only when a group row is actually deleted; a row whose
        // DeletedAt is set is just updated and keeps its members.
        builder.HasIndex(g => g.LayoutId)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_ScheduleGroups_LayoutId");
    }
}

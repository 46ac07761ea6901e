/*
 * Maps the rows that place an operations schedule in a schedule group to the ScheduleGroupMembers
 * table. The group side cascades from the group's own configuration, while the schedule side
 * blocks deleting a schedule that is still referenced.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

public class ScheduleGroupMemberConfiguration : BaseEntityConfiguration<ScheduleGroupMember>
{
    public override void Configure(EntityTypeBuilder<ScheduleGroupMember> builder)
    {
        base.Configure(builder);

        builder.ToTable("ScheduleGroupMembers");

        builder.Property(m => m.OrganizationId).IsRequired();
        builder.Property(m => m.ScheduleGroupId).IsRequired();
        builder.Property(m => m.OperationsScheduleId).IsRequired();

        // No navigation to OperationsSchedule; the foreign key alone links the
        // member to its schedule, and deleting a referenced schedule is restricted.
        builder.HasOne<OperationsSchedule>()
            .WithMany()
            .HasForeignKey(m => m.OperationsScheduleId)
            .OnDelete(DeleteBehavior.Restrict);

        // This index has no DeletedAt filter, so soft-deleted members stay in it.
        builder.HasIndex(m => m.OrganizationId)
            .HasDatabaseName("IX_ScheduleGroupMembers_OrganizationId");

        // A schedule can appear at most once among a group's live members, yet it may sit in
        // several groups. A soft-deleted membership does not block adding the same pair again.
        builder.HasIndex(m => new { m.ScheduleGroupId, m.OperationsScheduleId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_ScheduleGroupMembers_Group_Schedule");

        // Indexes members by schedule, which serves finding the groups a schedule belongs to. The
        // Restrict foreign key has no filter, so even soft-deleted member rows stop the schedule
        // from being deleted.
        builder.HasIndex(m => m.OperationsScheduleId)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_ScheduleGroupMembers_OperationsScheduleId");
    }
}

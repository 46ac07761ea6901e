/*
 * Maps an operations schedule's ordered steps to ScheduleSteps and hides soft-deleted steps from
 * queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations;

public class ScheduleStepConfiguration : BaseEntityConfiguration<ScheduleStep>
{
    public override void Configure(EntityTypeBuilder<ScheduleStep> builder)
    {
        base.Configure(builder);
        builder.ToTable("ScheduleSteps");

        builder.Property(s => s.OrganizationId).IsRequired();
        builder.Property(s => s.OperationsScheduleId).IsRequired();
        builder.Property(s => s.StepOrder).IsRequired();
        // Kind is stored as its numeric value, so reordering the enum members changes the meaning
        // of saved rows.
        builder.Property(s => s.Kind).IsRequired().HasConversion<int>();
        builder.Property(s => s.StepType).IsRequired().HasMaxLength(40);

        builder.HasQueryFilter(s => s.DeletedAt == null);

        // This unique index has no DeletedAt filter, so a soft-deleted step still holds its
        // StepOrder within the schedule.
        builder.HasIndex(s => new { s.OperationsScheduleId, s.StepOrder }).IsUnique();
        builder.HasIndex(s => s.OperationsScheduleId);
        builder.HasIndex(s => s.OrganizationId);

        builder.HasOne(s => s.OperationsSchedule)
            .WithMany(o => o.Steps)
            .HasForeignKey(s => s.OperationsScheduleId)
            .OnDelete(DeleteBehavior.Cascade);

        // A layout graph node referenced through TargetBlockId cannot be deleted while steps still
        // point at it.
        builder.HasOne<LayoutGraphNode>().WithMany().HasForeignKey(s => s.TargetBlockId).OnDelete(DeleteBehavior.Restrict);
    }
}

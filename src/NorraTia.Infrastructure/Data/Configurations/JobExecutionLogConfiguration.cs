/*
 * Stores one row per job run, covering timing, outcome, host details and how the run was
 * triggered. A unique execution id identifies each row. A composite index serves lookups of a
 * job's most recent runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="JobExecutionLog"/>. Inherits the base entity mapping
/// from <see cref="BaseEntityConfiguration{T}"/>.
/// </summary>
public class JobExecutionLogConfiguration : BaseEntityConfiguration<JobExecutionLog>
{
    public override void Configure(EntityTypeBuilder<JobExecutionLog> builder)
    {
        base.Configure(builder);

        builder.ToTable("JobExecutionLogs");

        builder.Property(e => e.ExecutionId).IsRequired().HasMaxLength(50);
        builder.Property(e => e.JobName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.InstanceId).IsRequired().HasMaxLength(200);
        builder.Property(e => e.MachineName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.StartedAt).IsRequired();
        builder.Property(e => e.DurationMs).IsRequired();
        builder.Property(e => e.Success).IsRequired();
        builder.Property(e => e.ExceptionType).HasMaxLength(500);
        // A null TriggerType on insert is left to the database default, so rows without one record
        // "Scheduled".
        builder.Property(e => e.TriggerType).IsRequired().HasMaxLength(50).HasDefaultValue("Scheduled");

        // JobName sorts ascending and StartedAt descending, so a query for one job's latest runs
        // reads the index in order.
        builder.HasIndex(e => new { e.JobName, e.StartedAt })
            .IsDescending(false, true)
            .HasDatabaseName("IX_JobExecutionLogs_JobName_StartedAt");

        // Neither index here is filtered on DeletedAt, so an execution id stays taken even after
        // its row is soft-deleted.
        builder.HasIndex(e => e.ExecutionId)
            .IsUnique()
            .HasDatabaseName("IX_JobExecutionLogs_ExecutionId");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

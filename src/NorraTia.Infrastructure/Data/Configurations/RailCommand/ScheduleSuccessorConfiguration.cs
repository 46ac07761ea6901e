/*
 * Maps successor links between operations schedules to the ScheduleSuccessors table. Each row ties
 * an owning schedule to a successor schedule, with a selection mode stored as text and an optional
 * train description. The owner link cascades and the successor and train description links
 * restrict deletion.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

public class ScheduleSuccessorConfiguration : BaseEntityConfiguration<ScheduleSuccessor>
{
    public override void Configure(EntityTypeBuilder<ScheduleSuccessor> builder)
    {
        base.Configure(builder);

        builder.ToTable("ScheduleSuccessors");

        builder.Property(s => s.OrganizationId).IsRequired();
        builder.Property(s => s.OperationsScheduleId).IsRequired();
        builder.Property(s => s.SuccessorScheduleId).IsRequired();
        // SelectionMode is stored by enum member name in a column of up to 50 characters.
        builder.Property(s => s.SelectionMode)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        // Deleting the owning schedule removes its successor links; a schedule
        // or train description still referenced as a successor cannot be deleted.
        builder.HasOne<OperationsSchedule>()
            .WithMany()
            .HasForeignKey(s => s.OperationsScheduleId)
            .OnDelete(DeleteBehavior.Cascade);

        // This second link to OperationsSchedule must not cascade as well, since SQL Server
        // rejects a table reached by two cascade paths from the same table. Like the other links,
        // the constraint also counts soft-deleted rows.
        builder.HasOne<OperationsSchedule>()
            .WithMany()
            .HasForeignKey(s => s.SuccessorScheduleId)
            .OnDelete(DeleteBehavior.Restrict);

        // The index filter treats TrainDescriptionId as optional. When it is set, the train
        // description cannot be deleted while this row exists.
        builder.HasOne<TrainDescription>()
            .WithMany()
            .HasForeignKey(s => s.TrainDescriptionId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(s => s.OrganizationId)
            .HasDatabaseName("IX_ScheduleSuccessors_OrganizationId");

        builder.HasIndex(s => s.OperationsScheduleId)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_ScheduleSuccessors_OperationsScheduleId");

        builder.HasIndex(s => s.SuccessorScheduleId)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_ScheduleSuccessors_SuccessorScheduleId");

        // Rows with no train description, or with DeletedAt set, are left out of this index.
        builder.HasIndex(s => s.TrainDescriptionId)
            .HasFilter("[DeletedAt] IS NULL AND [TrainDescriptionId] IS NOT NULL")
            .HasDatabaseName("IX_ScheduleSuccessors_TrainDescriptionId");
    }
}

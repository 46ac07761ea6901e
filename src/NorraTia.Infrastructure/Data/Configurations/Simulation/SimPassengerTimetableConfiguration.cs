/*
 * Maps timetable rows to sim.PassengerTimetables and ties each row to its passenger service
 * through ServiceId, with the service's Timetables collection as the other side of the link.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimPassengerTimetableConfiguration : IEntityTypeConfiguration<SimPassengerTimetable>
{
    public void Configure(EntityTypeBuilder<SimPassengerTimetable> builder)
    {
        builder.ToTable("PassengerTimetables", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.DaysOfWeek).IsRequired().HasMaxLength(20);
        builder.Property(e => e.TrainNumber).HasMaxLength(20);
        builder.Property(e => e.DirectionCode).IsRequired().HasMaxLength(10);

        // Restrict blocks deleting a service while timetables still point at it, so those
        // timetables must be removed first.
        builder.HasOne(e => e.Service)
            .WithMany(s => s.Timetables)
            .HasForeignKey(e => e.ServiceId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.ServiceId);
    }
}

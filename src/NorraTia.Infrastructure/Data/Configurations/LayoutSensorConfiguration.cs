/*
 * Maps LayoutSensor to the LayoutSensors table. It applies column lengths, required flags,
 * database defaults and decimal precision on top of the shared base mapping, then adds lookup
 * indexes and two foreign keys. Deleting a layout removes its sensors. An organization that still
 * has sensors cannot be deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for LayoutSensor entity.
/// </summary>
public class LayoutSensorConfiguration : BaseEntityConfiguration<LayoutSensor>
{
    public override void Configure(EntityTypeBuilder<LayoutSensor> builder)
    {
        // Runs the shared base mapping first, so any later setting below for the same property
        // takes effect over the base one.
        base.Configure(builder);

        builder.ToTable("LayoutSensors");

        builder.Property(s => s.OrganizationId)
            .IsRequired();

        builder.Property(s => s.LayoutId)
            .IsRequired();

        builder.Property(s => s.SystemName)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(s => s.UserName)
            .HasMaxLength(255);

        builder.Property(s => s.Comment)
            .HasMaxLength(1000);

        // When a new row's SensorType is null, EF Core omits the column from the INSERT and the
        // database stores Occupancy. CurrentState and InvertedLogic get Unknown and false the same
        // way.
        builder.Property(s => s.SensorType)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Occupancy");

        builder.Property(s => s.SensorAddress)
            .HasMaxLength(255);

        builder.Property(s => s.CurrentState)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Unknown");

        builder.Property(s => s.InvertedLogic)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(s => s.DebounceMs);

        builder.Property(s => s.AssociatedBlockId);

        // Precision 10, scale 4 keeps four decimals and six integer digits, so the largest
        // coordinate is 999999.9999.
        builder.Property(s => s.X)
            .HasPrecision(10, 4);

        builder.Property(s => s.Y)
            .HasPrecision(10, 4);

        builder.Property(s => s.JmriImportId)
            .HasMaxLength(255);

        builder.Property(s => s.Metadata)
            .HasColumnType("nvarchar(max)");

        // Indexes
        builder.HasIndex(s => s.OrganizationId);
        builder.HasIndex(s => s.LayoutId);
        builder.HasIndex(s => new { s.LayoutId, s.SystemName });
        builder.HasIndex(s => new { s.LayoutId, s.CurrentState });

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(s => s.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Cascade means deleting a Layout deletes its sensors as well, unlike the Restrict on the
        // Organization key above.
        builder.HasOne(s => s.Layout)
            .WithMany()
            .HasForeignKey(s => s.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

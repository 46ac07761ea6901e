/*
 * Maps subdivisions to the RailroadSubdivisions table with column limits, enums stored as text,
 * database defaults, indexes that leave out rows with a DeletedAt value, and a cascading link to
 * districts. Configure runs the base configuration first and then adds these settings on the same
 * builder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.Operations;

namespace NorraTia.Infrastructure.Data.Configurations;

public class RailroadSubdivisionConfiguration : BaseEntityConfiguration<RailroadSubdivision>
{
    public override void Configure(EntityTypeBuilder<RailroadSubdivision> builder)
    {
        // Runs before the settings below, so any later setting for the same member takes the place
        // of the base's setting.
        base.Configure(builder);

        builder.ToTable("RailroadSubdivisions");

        builder.Property(s => s.OrganizationId).IsRequired();

        // Required FK to Division
        builder.Property(s => s.DivisionId).IsRequired();

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(s => s.Abbreviation)
            .HasMaxLength(10);

        // Precision 8 with scale 1 keeps one decimal place, so 1234567.9 is the largest milepost
        // that fits.
        builder.Property(s => s.StartMilepost)
            .HasPrecision(8, 1);

        builder.Property(s => s.EndMilepost)
            .HasPrecision(8, 1);

        // Stored as the enum member's name, so renaming a member leaves existing rows that no
        // longer match any value. EF leaves the column out of the insert when the property holds
        // the enum's zero value, and only then does the database default apply.
        builder.Property(s => s.TimetableDirection)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50)
            .HasDefaultValue(TimetableDirection.BiDirectional);

        builder.Property(s => s.SignalSystem)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50)
            .HasDefaultValue(SignalSystemType.ABS);

        // EF leaves a value of 0 out of the insert, so a subdivision saved with MaxSpeedYard 0
        // gets 10 from the database.
        builder.Property(s => s.MaxSpeedYard)
            .IsRequired()
            .HasDefaultValue(10);

        builder.Property(s => s.DispatcherCallSign)
            .HasMaxLength(50);

        builder.Property(s => s.RadioChannel)
            .HasMaxLength(20);

        builder.Property(s => s.TrackType)
            .HasMaxLength(50);

        builder.Property(s => s.TrackClass)
            .HasMaxLength(20);

        builder.Property(s => s.SortOrder)
            .IsRequired()
            .HasDefaultValue(0);

        // Rows with a DeletedAt value are left out of these indexes. In the unique index below,
        // this lets a soft-deleted subdivision's name be reused in the same division.
        builder.HasIndex(s => s.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(s => s.DivisionId)
            .HasFilter("[DeletedAt] IS NULL");

        // Unique name within division of an organization (excluding soft-deleted)
        builder.HasIndex(s => new { s.OrganizationId, s.DivisionId, s.Name })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Districts cascade-delete with their owning subdivision
        builder.HasMany(s => s.Districts)
            .WithOne(d => d.Subdivision)
            .HasForeignKey(d => d.SubdivisionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

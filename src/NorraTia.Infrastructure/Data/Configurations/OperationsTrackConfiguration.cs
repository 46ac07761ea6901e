/*
 * Maps OperationsTrack onto the OperationsTracks table on top of the base entity mapping. The link
 * to its location is configured from the location side, which cascades deletes down to tracks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class OperationsTrackConfiguration : BaseEntityConfiguration<OperationsTrack>
{
    public override void Configure(EntityTypeBuilder<OperationsTrack> builder)
    {
        base.Configure(builder);
        builder.ToTable("OperationsTracks");
        builder.Property(t => t.LocationId).IsRequired();
        builder.Property(t => t.Name).IsRequired().HasMaxLength(100);
        // Unlike LocationType, TrackType has no conversion and is stored as-is, up to 50
        // characters.
        builder.Property(t => t.TrackType).IsRequired().HasMaxLength(50);
        builder.Property(t => t.CarCapacity).IsRequired().HasDefaultValue(0);
        builder.Property(t => t.LengthFeet).HasPrecision(10, 2);
        builder.Property(t => t.CurrentCarCount).IsRequired().HasDefaultValue(0);
        // Accepted and restricted car types are each stored as text of at most 500 characters.
        builder.Property(t => t.AcceptedCarTypes).HasMaxLength(500);
        builder.Property(t => t.RestrictedCarTypes).HasMaxLength(500);
        builder.Property(t => t.IsMainline).IsRequired().HasDefaultValue(false);
        builder.Property(t => t.IsPassingTrack).IsRequired().HasDefaultValue(false);
        builder.Property(t => t.SortOrder).IsRequired().HasDefaultValue(0);
        // An index on LocationId serves queries that load the tracks of one location.
        builder.HasIndex(t => t.LocationId);
    }
}

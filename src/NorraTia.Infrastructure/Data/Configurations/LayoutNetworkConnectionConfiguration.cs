/*
 * Maps a layout's connections to the wider network, with enum and numeric defaults for direction,
 * traffic and capacity, indexes for gateway, direction and active filtering, and a foreign key
 * into the layout's NetworkConnections collection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configures LayoutNetworkConnection entity for Entity Framework Core.
/// Defines table name, property constraints, and indexes for the LayoutNetworkConnections table.
/// </summary>
public class LayoutNetworkConnectionConfiguration : BaseEntityConfiguration<LayoutNetworkConnection>
{
    public override void Configure(EntityTypeBuilder<LayoutNetworkConnection> builder)
    {
        base.Configure(builder);

        // Table name
        builder.ToTable("LayoutNetworkConnections");

        // Properties
        builder.Property(c => c.OrganizationId)
            .IsRequired();

        builder.Property(c => c.LayoutId)
            .IsRequired();

        builder.Property(c => c.Name)
            .IsRequired()
            .HasMaxLength(100);

        // EF Core leaves a property out of the INSERT when it holds its CLR default (zero for
        // enums and ints, false for bools), and the column default applies instead. The same rule
        // governs every HasDefaultValue below.
        builder.Property(c => c.ConnectionType)
            .IsRequired()
            .HasDefaultValue(NetworkConnectionType.Unknown);

        builder.Property(c => c.BlockId)
            .HasMaxLength(100);

        builder.Property(c => c.PrimaryGateway)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(c => c.SecondaryGateway)
            .HasMaxLength(100);

        builder.Property(c => c.Direction)
            .IsRequired()
            .HasDefaultValue(CardinalDirection.North);

        // The column is stored as text with the default "[]", so a null value at insert becomes
        // "[]".
        builder.Property(c => c.ServesRegions)
            .IsRequired()
            .HasDefaultValue(@"[]");

        // Because 0 counts as unset, a StagingTrackCount of 0 set in code is saved as 1. In the
        // same way, 0 becomes 20 cars and 10 trains per day below.
        builder.Property(c => c.StagingTrackCount)
            .IsRequired()
            .HasDefaultValue(1);

        builder.Property(c => c.ConnectingRailroads)
            .IsRequired()
            .HasDefaultValue(@"[]");

        builder.Property(c => c.MaxTrainLengthCars)
            .IsRequired()
            .HasDefaultValue(20);

        builder.Property(c => c.TrainsPerDay)
            .IsRequired()
            .HasDefaultValue(10);

        builder.Property(c => c.TrafficFlow)
            .IsRequired()
            .HasDefaultValue(TrafficDirection.Both);

        // EF Core takes the database default of true as the unset value, so an explicit false is
        // sent on insert and stored as false.
        builder.Property(c => c.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        // Indexes
        builder.HasIndex(c => c.OrganizationId);
        builder.HasIndex(c => c.LayoutId);
        builder.HasIndex(c => c.PrimaryGateway);
        builder.HasIndex(c => c.Direction);
        // This index serves queries that filter a layout's connections by IsActive.
        builder.HasIndex(c => new { c.LayoutId, c.IsActive });

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(c => c.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Unlike the other layout mappings here, this one names the inverse collection, so EF Core
        // fills Layout.NetworkConnections. Deleting a layout deletes these connections.
        builder.HasOne(c => c.Layout)
            .WithMany(l => l.NetworkConnections)
            .HasForeignKey(c => c.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

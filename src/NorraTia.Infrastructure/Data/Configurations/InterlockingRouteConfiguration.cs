/*
 * Maps InterlockingRoute rows and keeps each route's lock state as plain text, stored next to its
 * entrance signal, its turnout settings and its conflicting route ids. Whoever holds a lock is
 * recorded in optional user, train and timestamp columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity framework configuration for InterlockingRoute entities.
/// Configures tables and indexes for electronic interlocking route management.
/// </summary>
public class InterlockingRouteConfiguration : BaseEntityConfiguration<InterlockingRoute>
{
    public override void Configure(EntityTypeBuilder<InterlockingRoute> builder)
    {
        base.Configure(builder);

        // InterlockingRoute table
        builder.ToTable("InterlockingRoutes");

        // Properties
        builder.Property(r => r.InterlockingId).IsRequired();
        builder.Property(r => r.Name).IsRequired().HasMaxLength(200);
        builder.Property(r => r.Description).HasMaxLength(1000);
        builder.Property(r => r.EntranceSignalId).IsRequired();
        builder.Property(r => r.MaxSpeedMph);
        builder.Property(r => r.IsActive).IsRequired().HasDefaultValue(true);
        // nvarchar(max) places no length limit on these text values. Only TurnoutSettings must be
        // present.
        builder.Property(r => r.TurnoutSettings).IsRequired().HasColumnType("nvarchar(max)");
        builder.Property(r => r.ConflictingRouteIds).HasColumnType("nvarchar(max)");
        builder.Property(r => r.LockState).IsRequired().HasMaxLength(50).HasDefaultValue("Unlocked");
        builder.Property(r => r.LockedByUserId);
        builder.Property(r => r.LockedByTrainId);
        builder.Property(r => r.LockedAt);

        // Indexes
        builder.HasIndex(r => r.InterlockingId).HasFilter("[DeletedAt] IS NULL");
        // This filtered index covers only rows whose LockState differs from the literal
        // 'Unlocked'. The literal must match the column default text, or unlocked routes would
        // enter the index.
        builder.HasIndex(r => r.LockState).HasFilter("[DeletedAt] IS NULL AND [LockState] <> 'Unlocked'");
        builder.HasIndex(r => r.EntranceSignalId).HasFilter("[DeletedAt] IS NULL");
    }
}

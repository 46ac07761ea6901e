/*
 * Maps the signaling reference data to SQL Server tables. A signaling system owns its aspects,
 * progression rules and speed definitions, and deleting a system row in the database cascades to
 * all three. Progression rules also point at two aspects without cascade, so each rule has a
 * single delete path through its system. Rows with a non-null DeletedAt are left out of the
 * filtered indexes, so a deleted row does not block a new row with the same key. State history
 * rows form a separate log indexed by session and by signal.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class SignalingSystemConfiguration : BaseEntityConfiguration<SignalingSystem>
{
    public override void Configure(EntityTypeBuilder<SignalingSystem> builder)
    {
        // The base mapping runs first, and the table name, columns and indexes below are added on
        // top of it.
        base.Configure(builder);
        builder.ToTable("SignalingSystems");

        builder.Property(s => s.Name).IsRequired().HasMaxLength(200);
        builder.Property(s => s.Code).IsRequired().HasMaxLength(50);
        builder.Property(s => s.Country).IsRequired().HasMaxLength(100);
        builder.Property(s => s.Region).HasMaxLength(200);
        // nvarchar(max) is a SQL Server type, which ties this mapping to that provider, as do the
        // bracketed filter expressions below.
        builder.Property(s => s.Description).HasColumnType("nvarchar(max)");
        builder.Property(s => s.SignalingType).IsRequired().HasMaxLength(50);
        builder.Property(s => s.NumberOfAspects).IsRequired();
        builder.Property(s => s.UsesSpeedSignaling).IsRequired().HasDefaultValue(false);
        builder.Property(s => s.UsesRouteSignaling).IsRequired().HasDefaultValue(false);
        builder.Property(s => s.UsesCabSignals).IsRequired().HasDefaultValue(false);
        builder.Property(s => s.IsMetric).IsRequired().HasDefaultValue(false);
        builder.Property(s => s.RulebookReference).HasMaxLength(500);
        builder.Property(s => s.DisplayOrder).IsRequired().HasDefaultValue(0);
        builder.Property(s => s.IsActive).IsRequired().HasDefaultValue(true);

        // Unique code among active (non-deleted) systems
        builder.HasIndex(s => s.Code).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // This lookup index is not unique and covers only rows that are not deleted and have
        // IsActive = 1, the SQL bit for true. SQL Server uses a filtered index only when the
        // query's predicates match its filter.
        builder.HasIndex(s => s.Country).HasFilter("[DeletedAt] IS NULL AND [IsActive] = 1");

        // Because of this cascade, removing a system row in the database also removes its aspects.
        // The same rule is set for progression rules and speed definitions below.
        builder.HasMany(s => s.Aspects)
            .WithOne(a => a.SignalingSystem)
            .HasForeignKey(a => a.SignalingSystemId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(s => s.ProgressionRules)
            .WithOne(r => r.SignalingSystem)
            .HasForeignKey(r => r.SignalingSystemId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(s => s.SpeedDefinitions)
            .WithOne(sd => sd.SignalingSystem)
            .HasForeignKey(sd => sd.SignalingSystemId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

public class SignalProgressionRuleConfiguration : BaseEntityConfiguration<SignalProgressionRule>
{
    public override void Configure(EntityTypeBuilder<SignalProgressionRule> builder)
    {
        base.Configure(builder);
        builder.ToTable("SignalProgressionRules");

        builder.Property(r => r.SignalingSystemId).IsRequired();
        builder.Property(r => r.NextSignalAspectId).IsRequired();
        builder.Property(r => r.ResultingAspectId).IsRequired();
        builder.Property(r => r.IsDivergingRoute).IsRequired().HasDefaultValue(false);
        builder.Property(r => r.RequiresMultipleHeads).IsRequired().HasDefaultValue(false);
        builder.Property(r => r.MinimumBlocksAhead).IsRequired().HasDefaultValue(1);
        builder.Property(r => r.DivergingSpeedClass).HasMaxLength(20);
        builder.Property(r => r.MinNumberOfHeads);
        builder.Property(r => r.Notes).HasColumnType("nvarchar(max)");

        // This index is not unique, so it allows several rules for one system and next aspect.
        // Each rule is then told apart by the unique index that follows.
        builder.HasIndex(r => new { r.SignalingSystemId, r.NextSignalAspectId })
            .HasFilter("[DeletedAt] IS NULL");

        // Rules that share a system and next aspect must differ in the diverging flag, speed class
        // or head count. For example, a straight rule and a diverging rule for the same next
        // aspect can coexist, but two straight rules with the same speed class and head count
        // cannot. A SQL Server unique index treats NULLs as equal, so two rows whose other key
        // columns match and whose DivergingSpeedClass and MinNumberOfHeads are both null also
        // collide.
        builder.HasIndex(r => new
        {
            r.SignalingSystemId, r.NextSignalAspectId,
            r.IsDivergingRoute, r.DivergingSpeedClass, r.MinNumberOfHeads
        }).IsUnique().HasFilter("[DeletedAt] IS NULL");

        // A rule already cascades from its system, and aspects cascade from that same system. A
        // second cascade path through the aspect would be rejected by SQL Server. With NoAction,
        // deleting an aspect that a rule still references fails instead.
        builder.HasOne(r => r.NextSignalAspect)
            .WithMany()
            .HasForeignKey(r => r.NextSignalAspectId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasOne(r => r.ResultingAspect)
            .WithMany()
            .HasForeignKey(r => r.ResultingAspectId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}

public class SignalStateHistoryConfiguration : BaseEntityConfiguration<SignalStateHistory>
{
    public override void Configure(EntityTypeBuilder<SignalStateHistory> builder)
    {
        base.Configure(builder);
        builder.ToTable("SignalStateHistory");

        builder.Property(h => h.SessionId).IsRequired();
        builder.Property(h => h.SignalId).IsRequired();
        builder.Property(h => h.PreviousAspectCode).HasMaxLength(20);
        builder.Property(h => h.NewAspectCode).IsRequired().HasMaxLength(20);
        builder.Property(h => h.ChangeReason).IsRequired().HasMaxLength(100);
        builder.Property(h => h.IsManualOverride).IsRequired().HasDefaultValue(false);
        // When Timestamp is left at the CLR default, EF omits it from the insert and SQL Server
        // fills in the current UTC time.
        builder.Property(h => h.Timestamp).IsRequired().HasDefaultValueSql("sysutcdatetime()");

        // Both indexes end with Timestamp, so they serve per-session and per-signal history in
        // time order. Unlike the other indexes in this file, they are not filtered on DeletedAt.
        builder.HasIndex(h => new { h.SessionId, h.Timestamp });
        builder.HasIndex(h => new { h.SignalId, h.Timestamp });
    }
}

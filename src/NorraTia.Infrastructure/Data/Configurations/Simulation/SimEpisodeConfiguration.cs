/*
 * Maps episodes to sim.Episodes. It sets length limits on the text and JSON-named string columns
 * and decimal precision for economic rates and scores. Episode numbers must be unique within an
 * era and cycle year, and also within a schedule. The schedule link is restricted on delete.
 * Deleting an episode also deletes its commodity multipliers, regional weather, events,
 * technologies and role challenges.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimEpisodeConfiguration : IEntityTypeConfiguration<SimEpisode>
{
    public void Configure(EntityTypeBuilder<SimEpisode> builder)
    {
        builder.ToTable("Episodes", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Title).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Subtitle).HasMaxLength(500);
        builder.Property(e => e.HistoricalBriefing).HasMaxLength(4000);
        builder.Property(e => e.NewspaperHeadline).HasMaxLength(200);
        builder.Property(e => e.HistoricalPhotoUrl).HasMaxLength(500);
        builder.Property(e => e.TrafficVolumeIndex).HasColumnType("decimal(8,2)");
        // Rates keep four decimal places with up to four integer digits, for example 0.0325, up to
        // a maximum of 9999.9999.
        builder.Property(e => e.GdpGrowthRate).HasColumnType("decimal(8,4)");
        builder.Property(e => e.UnemploymentRate).HasColumnType("decimal(8,4)");
        builder.Property(e => e.ConsumerConfidence).HasColumnType("decimal(8,2)");
        builder.Property(e => e.InterestRate).HasColumnType("decimal(8,4)");
        builder.Property(e => e.InflationRate).HasColumnType("decimal(8,4)");
        // Scores keep one decimal place, up to 999.9.
        builder.Property(e => e.HistoricalSignificanceScore).HasColumnType("decimal(4,1)");
        builder.Property(e => e.RailroadImpactScore).HasColumnType("decimal(4,1)");
        builder.Property(e => e.GameplayValueScore).HasColumnType("decimal(4,1)");
        // The JSON columns are plain strings with capped length; nothing here parses or checks
        // their content.
        builder.Property(e => e.CompetitionLevelsJson).HasMaxLength(1000);
        builder.Property(e => e.ActiveRegulationsJson).HasMaxLength(2000);
        builder.Property(e => e.DailyBonusesJson).HasMaxLength(2000);

        // An episode number may repeat across cycle years within an era, but never within one
        // schedule.
        builder.HasIndex(e => new { e.EraId, e.EpisodeNumber, e.CycleYear }).IsUnique();
        builder.HasIndex(e => new { e.ScheduleId, e.EpisodeNumber }).IsUnique();
        builder.HasIndex(e => e.HistoricalDate);
        builder.HasIndex(e => e.IsLandmark);

        // Restrict means a schedule that still has episodes cannot be deleted until those episodes
        // are removed or moved.
        builder.HasOne(e => e.Schedule)
            .WithMany(s => s.Episodes)
            .HasForeignKey(e => e.ScheduleId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(e => e.CommodityMultipliers)
            .WithOne(cm => cm.Episode)
            .HasForeignKey(cm => cm.EpisodeId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(e => e.RegionalWeather)
            .WithOne(rw => rw.Episode)
            .HasForeignKey(rw => rw.EpisodeId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(e => e.Events)
            .WithOne(ev => ev.Episode)
            .HasForeignKey(ev => ev.EpisodeId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(e => e.Technologies)
            .WithOne(t => t.Episode)
            .HasForeignKey(t => t.EpisodeId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(e => e.RoleChallenges)
            .WithOne(rc => rc.Episode)
            .HasForeignKey(rc => rc.EpisodeId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

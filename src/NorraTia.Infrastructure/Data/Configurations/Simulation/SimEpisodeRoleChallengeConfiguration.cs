/*
 * Maps per-role challenges of an episode to EpisodeRoleChallenges in the sim schema, with required
 * role, text and difficulty and a scaled bonus.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimEpisodeRoleChallengeConfiguration : IEntityTypeConfiguration<SimEpisodeRoleChallenge>
{
    public void Configure(EntityTypeBuilder<SimEpisodeRoleChallenge> builder)
    {
        builder.ToTable("EpisodeRoleChallenges", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.RoleType).IsRequired().HasMaxLength(50);
        builder.Property(e => e.ChallengeDescription).IsRequired().HasMaxLength(1000);
        // With decimal(4,2) the bonus ranges up to 99.99, for example 1.50.
        builder.Property(e => e.BonusMultiplier).HasColumnType("decimal(4,2)");
        builder.Property(e => e.Difficulty).IsRequired().HasMaxLength(20);

        // The index is not unique, so a role may have several challenges in one episode.
        builder.HasIndex(e => new { e.EpisodeId, e.RoleType });
    }
}

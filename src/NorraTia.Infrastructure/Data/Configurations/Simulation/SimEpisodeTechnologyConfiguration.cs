/*
 * Maps the technologies attached to an episode to EpisodeTechnologies in the sim schema, requiring
 * a category and a key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimEpisodeTechnologyConfiguration : IEntityTypeConfiguration<SimEpisodeTechnology>
{
    public void Configure(EntityTypeBuilder<SimEpisodeTechnology> builder)
    {
        builder.ToTable("EpisodeTechnologies", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Category).IsRequired().HasMaxLength(50);
        builder.Property(e => e.TechnologyKey).IsRequired().HasMaxLength(100);
        builder.Property(e => e.DisplayName).HasMaxLength(200);

        // Within one episode the same TechnologyKey can appear under different categories, but not
        // twice in one category.
        builder.HasIndex(e => new { e.EpisodeId, e.Category, e.TechnologyKey }).IsUnique();
    }
}

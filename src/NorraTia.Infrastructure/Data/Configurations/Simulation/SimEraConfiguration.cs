/*
 * Maps eras to the Eras table in the sim schema and sets up their relationships. Episodes and
 * schedules reference an era through EraId and block its deletion. The era's single world state is
 * removed along with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimEraConfiguration : IEntityTypeConfiguration<SimEra>
{
    public void Configure(EntityTypeBuilder<SimEra> builder)
    {
        builder.ToTable("Eras", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Code).IsRequired().HasMaxLength(20);
        builder.Property(e => e.Name).IsRequired().HasMaxLength(100);
        builder.Property(e => e.HistoricalStart).IsRequired();
        builder.Property(e => e.HistoricalEnd).IsRequired();
        builder.Property(e => e.Themes).HasMaxLength(500);

        // Code is unique, so no two eras can share one.
        builder.HasIndex(e => e.Code).IsUnique();

        // With Restrict, deleting an era is refused while any episode or schedule still points to
        // it, so those rows must be removed or moved first.
        builder.HasMany(e => e.Episodes).WithOne(ep => ep.Era).HasForeignKey(ep => ep.EraId).OnDelete(DeleteBehavior.Restrict);
        builder.HasMany(e => e.Schedules).WithOne(s => s.Era).HasForeignKey(s => s.EraId).OnDelete(DeleteBehavior.Restrict);
        // This is a one-to-one link with the foreign key on SimEraWorldState.EraId, and deleting
        // the era deletes its world state.
        builder.HasOne(e => e.WorldState).WithOne(ws => ws.Era).HasForeignKey<SimEraWorldState>(ws => ws.EraId).OnDelete(DeleteBehavior.Cascade);
    }
}

/*
 * Maps trainmaster incidents to dbo.TrainmasterIncidents after the base mapping runs, capping text
 * lengths and storing the four enum columns as their names. Two filtered indexes serve queries
 * that select an organization's incidents by layout and status, or that trace incidents back to a
 * source kind and reference.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.Roles;

/// <summary>
/// EF Core configuration for <see cref="TrainmasterIncident"/>. Maps to
/// dbo.TrainmasterIncidents.
///
/// Enum columns are stored as their string names. The pairing columns
/// (OrganizationId, LayoutId, SourceRefId) are plain columns rather than
/// EF Core navigations.
/// </summary>
public class TrainmasterIncidentConfiguration : BaseEntityConfiguration<TrainmasterIncident>
{
    public override void Configure(EntityTypeBuilder<TrainmasterIncident> builder)
    {
        base.Configure(builder);

        builder.ToTable("TrainmasterIncidents", "dbo");

        builder.Property(e => e.Territory).HasMaxLength(200);

        // Each column's max length must hold the longest name in its enum, or saving that value
        // fails.
        builder.Property(e => e.Category).IsRequired().HasConversion<string>().HasMaxLength(30);
        builder.Property(e => e.Status).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.Severity).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.SourceKind).IsRequired().HasConversion<string>().HasMaxLength(20);

        builder.Property(e => e.Title).IsRequired().HasMaxLength(300);
        builder.Property(e => e.Description).HasMaxLength(2000);
        builder.Property(e => e.EscalatedToRole).HasMaxLength(100);
        builder.Property(e => e.Resolution).HasMaxLength(2000);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Column order matters here: a query has to filter on OrganizationId for this index to
        // seek, and LayoutId and Status then narrow the result.
        builder.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.Status })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.OrganizationId, e.SourceKind, e.SourceRefId })
            .HasFilter("[DeletedAt] IS NULL");
    }
}

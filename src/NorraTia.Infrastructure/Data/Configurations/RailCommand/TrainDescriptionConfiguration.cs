using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core fluent configuration for <see cref="TrainDescription"/>. The
/// aggregate root cascades to its <see cref="TrainDescriptionEntry"/> and
/// <see cref="TrainDescriptionPatternLine"/> children and stores the type and
/// include mode as length-bounded string conversions so ad-hoc SQL queries
/// remain self-describing.
/// </summary>
public class TrainDescriptionConfiguration : BaseEntityConfiguration<TrainDescription>
{
    public override void Configure(EntityTypeBuilder<TrainDescription> builder)
    {
        base.Configure(builder);

        builder.ToTable("TrainDescriptions");

        builder.Property(d => d.OrganizationId).IsRequired();
        builder.Property(d => d.LayoutId).IsRequired();

        builder.Property(d => d.Name)
            .IsRequired()
            .HasMaxLength(120);

        // Type and IncludeMode are stored by member name; renaming an enum member breaks existing
        // rows.
        builder.Property(d => d.Type)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(d => d.IncludeMode)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        // Entries and pattern lines both cascade on a hard delete of the description, so one
        // description delete removes both child sets.
        builder.HasMany(d => d.Entries)
            .WithOne()
            .HasForeignKey(e => e.TrainDescriptionId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(d => d.PatternLines)
            .WithOne()
            .HasForeignKey(l => l.TrainDescriptionId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(d => d.OrganizationId)
            .HasDatabaseName("IX_TrainDescriptions_OrganizationId");

        builder.HasIndex(d => d.LayoutId)
            .HasDatabaseName("IX_TrainDescriptions_LayoutId")
            .HasFilter("[DeletedAt] IS NULL");
    }
}

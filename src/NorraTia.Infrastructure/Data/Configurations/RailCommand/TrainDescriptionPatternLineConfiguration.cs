/*
 * Maps TrainDescriptionPatternLine to the TrainDescriptionPatternLines table in the default
 * schema, after the base mapping. It requires organization, description and line number. Its named
 * indexes filter on DeletedAt, so rows with DeletedAt set drop out of them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

public class TrainDescriptionPatternLineConfiguration : BaseEntityConfiguration<TrainDescriptionPatternLine>
{
    public override void Configure(EntityTypeBuilder<TrainDescriptionPatternLine> builder)
    {
        base.Configure(builder);
        builder.ToTable("TrainDescriptionPatternLines");
        builder.Property(l => l.OrganizationId).IsRequired();
        builder.Property(l => l.TrainDescriptionId).IsRequired();
        builder.Property(l => l.LineNumber).IsRequired();

        builder.HasIndex(l => l.OrganizationId).HasDatabaseName("IX_TrainDescriptionPatternLines_OrganizationId");
        builder.HasIndex(l => new { l.TrainDescriptionId, l.LineNumber }).IsUnique().HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_TrainDescriptionPatternLines_Description_Line");
        builder.HasIndex(l => l.ReferencedDescriptionId).HasFilter("[ReferencedDescriptionId] IS NOT NULL AND [DeletedAt] IS NULL")
            .HasDatabaseName("IX_TrainDescriptionPatternLines_ReferencedDescriptionId");
    }
}

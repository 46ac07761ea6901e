/*
 * Maps car load definitions to the CarLoadDefinitions table after the base mapping runs. LoadKind
 * is stored as its enum name, and each definition links to a FreightType through a foreign key
 * with no navigation property. Indexes cover lookups by organization and by layout, and one unique
 * index stops two live definitions in a layout from sharing a name and car type code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core configuration for <see cref="CarLoadDefinition"/>.
/// Maps to dbo.CarLoadDefinitions.
/// </summary>
public class CarLoadDefinitionConfiguration : BaseEntityConfiguration<CarLoadDefinition>
{
    public override void Configure(EntityTypeBuilder<CarLoadDefinition> builder)
    {
        base.Configure(builder);

        builder.ToTable("CarLoadDefinitions");

        builder.Property(c => c.OrganizationId).IsRequired();
        builder.Property(c => c.LayoutId).IsRequired();
        builder.Property(c => c.Name).IsRequired().HasMaxLength(100);
        builder.Property(c => c.CarTypeCode).HasMaxLength(100);
        builder.Property(c => c.LoadKind).IsRequired()
            .HasConversion<string>().HasMaxLength(50);

        // Restrict makes the database refuse to delete a FreightType that definitions still
        // reference.
        builder.HasOne<FreightType>()
            .WithMany()
            .HasForeignKey(c => c.FreightTypeId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(c => c.OrganizationId).HasDatabaseName("IX_CarLoadDefinitions_OrganizationId");
        builder.HasIndex(c => c.LayoutId).HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_CarLoadDefinitions_LayoutId");
        // The DeletedAt filter lets a new definition reuse the name of a soft-deleted one.
        builder.HasIndex(c => new { c.LayoutId, c.Name, c.CarTypeCode })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_CarLoadDefinitions_Layout_Name_CarType");
    }
}

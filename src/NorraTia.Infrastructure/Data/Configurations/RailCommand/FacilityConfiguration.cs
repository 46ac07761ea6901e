/*
 * Maps Facility to the Facilities table after the shared base configuration has run. Organization,
 * layout, name and type are required, text lengths are capped, and an optional TrainDescription
 * link restricts deleting that description. Indexes on layout, anchor node and train description
 * leave out rows that have DeletedAt set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>EF configuration for <see cref="Facility"/>.</summary>
public class FacilityConfiguration : BaseEntityConfiguration<Facility>
{
    public override void Configure(EntityTypeBuilder<Facility> builder)
    {
        // Base conventions are applied first so the settings below can add to or override them.
        base.Configure(builder);

        builder.ToTable("Facilities");

        builder.Property(f => f.OrganizationId).IsRequired();
        builder.Property(f => f.LayoutId).IsRequired();

        builder.Property(f => f.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(f => f.Description)
            .HasMaxLength(1000);

        builder.Property(f => f.AllowedDirection)
            .HasMaxLength(50);

        // HasConversion<string> stores the value in its string form rather than as a number, so
        // that text must fit in 50 characters.
        builder.Property(f => f.FacilityType)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        // Optional link to a train description; deleting a referenced
        // train description is restricted while facilities point at it.
        builder.HasOne<TrainDescription>()
            .WithMany()
            .HasForeignKey(f => f.TrainDescriptionId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(f => f.OrganizationId).HasDatabaseName("IX_Facilities_OrganizationId");
        builder.HasIndex(f => f.LayoutId)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_Facilities_LayoutId");
        // These filters also leave out rows with a null AnchorNodeId or TrainDescriptionId, so the
        // indexes cover only active facilities that reference something.
        builder.HasIndex(f => f.AnchorNodeId)
            .HasFilter("[DeletedAt] IS NULL AND [AnchorNodeId] IS NOT NULL")
            .HasDatabaseName("IX_Facilities_AnchorNodeId");
        builder.HasIndex(f => f.TrainDescriptionId)
            .HasFilter("[DeletedAt] IS NULL AND [TrainDescriptionId] IS NOT NULL")
            .HasDatabaseName("IX_Facilities_TrainDescriptionId");
    }
}

/*
 * Maps layout light rows, with string limits, defaults for type and state, coordinate precision,
 * lookup indexes, and foreign keys to the owning organization and layout.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configures LayoutLight entity for Entity Framework Core.
/// Defines table name, property constraints, and indexes for the LayoutLights table.
/// </summary>
public class LayoutLightConfiguration : BaseEntityConfiguration<LayoutLight>
{
    public override void Configure(EntityTypeBuilder<LayoutLight> builder)
    {
        base.Configure(builder);

        // Table name
        builder.ToTable("LayoutLights");

        // Properties
        builder.Property(l => l.OrganizationId)
            .IsRequired();

        builder.Property(l => l.LayoutId)
            .IsRequired();

        builder.Property(l => l.SystemName)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(l => l.UserName)
            .HasMaxLength(255);

        builder.Property(l => l.Comment)
            .HasMaxLength(1000);

        // When LightType is null at insert, EF Core leaves it out of the INSERT and the database
        // fills in "Standard". Any value that is set is sent as it is.
        builder.Property(l => l.LightType)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Standard");

        builder.Property(l => l.LightAddress)
            .HasMaxLength(255);

        // The same rule as LightType applies here: a null state is stored as "Off".
        builder.Property(l => l.CurrentState)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Off");

        builder.Property(l => l.Intensity);

        builder.Property(l => l.MinIntensity);

        builder.Property(l => l.MaxIntensity);

        builder.Property(l => l.TransitionTime);

        builder.Property(l => l.ControlSensorId);

        builder.Property(l => l.ControlTurnoutId);

        // The column holds ten digits with four after the point, so a coordinate such as
        // 123456.7890 fits but a seventh integer digit does not.
        builder.Property(l => l.X)
            .HasPrecision(10, 4);

        builder.Property(l => l.Y)
            .HasPrecision(10, 4);

        builder.Property(l => l.JmriImportId)
            .HasMaxLength(255);

        // Metadata is unbounded text, so the model sets no length limit on it.
        builder.Property(l => l.Metadata)
            .HasColumnType("nvarchar(max)");

        // Indexes
        builder.HasIndex(l => l.OrganizationId);
        builder.HasIndex(l => l.LayoutId);
        // This index is not unique, so the database accepts two lights with the same SystemName in
        // one layout.
        builder.HasIndex(l => new { l.LayoutId, l.SystemName });

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(l => l.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a layout also deletes its lights. The Restrict rule above makes deleting an
        // organization fail as long as any of its lights still exist.
        builder.HasOne(l => l.Layout)
            .WithMany()
            .HasForeignKey(l => l.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

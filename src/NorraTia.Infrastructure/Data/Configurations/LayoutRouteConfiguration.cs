using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework configuration for LayoutRoute entity
/// </summary>
public class LayoutRouteConfiguration : BaseEntityConfiguration<LayoutRoute>
{
    /// <summary>
    /// Runs when the model is built, so a change here only reaches the database through a new
    /// migration.
    /// </summary>
    public override void Configure(EntityTypeBuilder<LayoutRoute> builder)
    {
        // Called first so the shared BaseEntity mapping is in place before this entity's own
        // settings are added.
        base.Configure(builder); // Apply BaseEntity configuration
        
        builder.ToTable("LayoutRoutes");
        
        // OrganizationId (Required FK)
        builder.Property(r => r.OrganizationId).IsRequired();
        
        // LayoutId (Required FK, required for routes)
        builder.Property(r => r.LayoutId).IsRequired();
        
        // SystemName (Required, max 100 chars)
        builder.Property(r => r.SystemName)
            .IsRequired()
            .HasMaxLength(100);
        
        // UserName (Optional, max 255 chars)
        builder.Property(r => r.UserName).HasMaxLength(255);
        
        // Comment (Optional, max 1000 chars)
        builder.Property(r => r.Comment).HasMaxLength(1000);
        
        // RouteType (Required, defaults with max 50 chars)
        builder.Property(r => r.RouteType)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Standard");
        
        // CurrentState (Required, defaults with max 50 chars)
        builder.Property(r => r.CurrentState)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Inactive");
        
        // TurnoutSettings (JSON, nullable)
        builder.Property(r => r.TurnoutSettings).HasColumnType("nvarchar(max)");
        
        // SensorSettings (JSON, nullable)
        builder.Property(r => r.SensorSettings).HasColumnType("nvarchar(max)");
        
        // SignalSettings (JSON, nullable)
        builder.Property(r => r.SignalSettings).HasColumnType("nvarchar(max)");
        
        // ControlTurnoutId (nullable FK)
        builder.Property(r => r.ControlTurnoutId);
        
        // ControlTurnoutState (Optional, max 50 chars)
        builder.Property(r => r.ControlTurnoutState).HasMaxLength(50);
        
        // ControlSensorId (nullable FK)
        builder.Property(r => r.ControlSensorId);
        
        // ControlSensorState (Optional, max 50 chars)
        builder.Property(r => r.ControlSensorState).HasMaxLength(50);
        
        // PlaySound (Required, defaults false)
        builder.Property(r => r.PlaySound)
            .IsRequired()
            .HasDefaultValue(false);
        
        // SoundFile (Optional, max 500 chars)
        builder.Property(r => r.SoundFile).HasMaxLength(500);
        
        // JmriImportId (Optional, max 255 chars)
        builder.Property(r => r.JmriImportId).HasMaxLength(255);
        
        // Metadata (nvarchar(max) for JSON)
        builder.Property(r => r.Metadata).HasColumnType("nvarchar(max)");
        
        // Indexes
        builder.HasIndex(r => r.OrganizationId);
        // Kept beside the composite index below, although that one already begins with LayoutId
        // and can serve lookups on LayoutId alone.
        builder.HasIndex(r => r.LayoutId);
        // Not unique, so two routes on the same layout may share a SystemName; lookups by name
        // have to allow for more than one match.
        builder.HasIndex(r => new { r.LayoutId, r.SystemName });
        
        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(r => r.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);
        
        // Deleting a layout deletes its routes in the same statement, while the Restrict rule
        // above makes deleting an organization that still has routes fail.
        builder.HasOne(r => r.Layout)
            .WithMany()
            .HasForeignKey(r => r.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

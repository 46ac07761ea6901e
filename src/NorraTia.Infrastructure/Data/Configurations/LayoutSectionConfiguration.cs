using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework configuration for LayoutSection entity
/// </summary>
public class LayoutSectionConfiguration : BaseEntityConfiguration<LayoutSection>
{
    /// <summary>
    /// Mirrors the route mapping, with sections adding direction, signal references and a state
    /// index.
    /// </summary>
    public override void Configure(EntityTypeBuilder<LayoutSection> builder)
    {
        // Called first so the shared BaseEntity mapping is in place before section settings are
        // added.
        base.Configure(builder); // Apply BaseEntity configuration
        
        builder.ToTable("LayoutSections");
        
        // OrganizationId (Required FK)
        builder.Property(s => s.OrganizationId).IsRequired();
        
        // LayoutId (Required FK, required for sections)
        builder.Property(s => s.LayoutId).IsRequired();
        
        // SystemName (Required, max 100 chars)
        builder.Property(s => s.SystemName)
            .IsRequired()
            .HasMaxLength(100);
        
        // UserName (Optional, max 255 chars)
        builder.Property(s => s.UserName).HasMaxLength(255);
        
        // Comment (Optional, max 1000 chars)
        builder.Property(s => s.Comment).HasMaxLength(1000);
        
        // SectionType (Required, default "Mainline" with max 50 chars)
        builder.Property(s => s.SectionType)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Mainline");
        
        // Direction (Optional, max 50 chars)
        builder.Property(s => s.Direction).HasMaxLength(50);
        
        // CurrentState (Required, default "Free" with max 50 chars)
        builder.Property(s => s.CurrentState)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Free");
        
        // BlockIds (JSON, nullable)
        builder.Property(s => s.BlockIds).HasColumnType("nvarchar(max)");
        
        // EntryPointIds (JSON, nullable)
        builder.Property(s => s.EntryPointIds).HasColumnType("nvarchar(max)");
        
        // Signal IDs (nullable FKs)
        builder.Property(s => s.ForwardBlockingSignalId);
        // The four signal IDs are mapped as plain nullable columns with no relationship, so the
        // database does not check that they point to an existing signal.
        builder.Property(s => s.ReverseBlockingSignalId);
        builder.Property(s => s.ForwardStoppingSignalId);
        builder.Property(s => s.ReverseStoppingSignalId);
        
        // JmriImportId (Optional, max 255 chars)
        builder.Property(s => s.JmriImportId).HasMaxLength(255);
        
        // Metadata (nvarchar(max) for JSON)
        builder.Property(s => s.Metadata).HasColumnType("nvarchar(max)");
        
        // Indexes
        builder.HasIndex(s => s.OrganizationId);
        // Partly covered by the composite indexes below, which also begin with LayoutId.
        builder.HasIndex(s => s.LayoutId);
        // Not unique, so SystemName may repeat within a layout.
        builder.HasIndex(s => new { s.LayoutId, s.SystemName });
        // Supports finding sections on a layout by state, for example every section that is still
        // "Free".
        builder.HasIndex(s => new { s.LayoutId, s.CurrentState });
        
        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(s => s.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);
        
        // Deleting a layout removes its sections, while Restrict on the organization makes
        // deleting an organization that still has sections fail.
        builder.HasOne(s => s.Layout)
            .WithMany()
            .HasForeignKey(s => s.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

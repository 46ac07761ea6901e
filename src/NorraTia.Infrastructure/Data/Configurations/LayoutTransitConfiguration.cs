/*
 * Maps the transit entity to the LayoutTransits table with the EF Core fluent API. It bounds
 * string lengths, gives type and state database defaults, keeps sequence, action and metadata text
 * in unbounded columns, and links each transit to its organization and to a layout that can have
 * many transits.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework configuration for LayoutTransit entity.
/// Stores transit sequences and goals for session initialization.
/// </summary>
public class LayoutTransitConfiguration : BaseEntityConfiguration<LayoutTransit>
{
    public override void Configure(EntityTypeBuilder<LayoutTransit> builder)
    {
        base.Configure(builder);

        builder.ToTable("LayoutTransits");

        // Relationship properties
        builder.Property(t => t.OrganizationId)
            .IsRequired();

        builder.Property(t => t.LayoutId)
            .IsRequired();

        // Transit properties
        builder.Property(t => t.UserName)
            .HasMaxLength(255);

        builder.Property(t => t.SystemName)
            .IsRequired()
            .HasMaxLength(100);

        // A string's CLR default is null, so an insert that leaves TransitType null omits the
        // column and the database fills in Normal; CurrentState gets Idle the same way.
        builder.Property(t => t.TransitType)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Normal");

        builder.Property(t => t.CurrentState)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Idle");

        builder.Property(t => t.Comment)
            .HasMaxLength(1000);

        // nvarchar(max) is a SQL Server type, so these mappings assume that provider and put no
        // length limit on the text.
        builder.Property(t => t.SectionSequence)
            .HasColumnType("nvarchar(max)");

        builder.Property(t => t.ActionList)
            .HasColumnType("nvarchar(max)");

        builder.Property(t => t.MaxSpeed);

        builder.Property(t => t.AutoRun)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(t => t.JmriImportId)
            .HasMaxLength(255);

        builder.Property(t => t.Metadata)
            .HasColumnType("nvarchar(max)");

        // Indexes
        builder.HasIndex(t => t.OrganizationId);
        builder.HasIndex(t => t.LayoutId);
        // Not unique, so two transits on one layout may share a SystemName.
        builder.HasIndex(t => new { t.LayoutId, t.SystemName });

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(t => t.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // WithMany without a navigation gives Layout no transit collection; deleting a layout
        // cascades to its transits.
        builder.HasOne(t => t.Layout)
            .WithMany()
            .HasForeignKey(t => t.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

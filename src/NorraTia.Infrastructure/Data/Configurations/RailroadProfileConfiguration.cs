/*
 * Maps an organization's public railroad profile to the RailroadProfiles table: descriptive text
 * fields with length limits, visibility flags and links. After the base configuration, a filtered
 * unique index keeps at most one live profile per organization. The profile is tied to
 * Organization through a foreign key with no navigation property on either side.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration for RailroadProfile entity.
/// </summary>
public class RailroadProfileConfiguration : BaseEntityConfiguration<RailroadProfile>
{
    public override void Configure(EntityTypeBuilder<RailroadProfile> builder)
    {
        base.Configure(builder);

        builder.ToTable("RailroadProfiles");

        builder.Property(rp => rp.RailroadName)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(rp => rp.Tagline)
            .HasMaxLength(150);

        builder.Property(rp => rp.Description)
            .HasMaxLength(2000);

        builder.Property(rp => rp.PrimaryScale)
            .HasMaxLength(50);

        builder.Property(rp => rp.Era)
            .HasMaxLength(100);

        builder.Property(rp => rp.Region)
            .HasMaxLength(200);

        builder.Property(rp => rp.Prototype)
            .HasMaxLength(200);

        builder.Property(rp => rp.Theme)
            .HasMaxLength(100);

        builder.Property(rp => rp.LayoutSize)
            .HasMaxLength(100);

        builder.Property(rp => rp.LayoutStyle)
            .HasMaxLength(100);

        builder.Property(rp => rp.ConstructionStatus)
            .HasMaxLength(100);

        builder.Property(rp => rp.ControlSystem)
            .HasMaxLength(100);

        // Set to nvarchar(max) explicitly, which makes this the one text column here without a
        // length limit.
        builder.Property(rp => rp.SpecialFeatures)
            .HasColumnType("nvarchar(max)");

        builder.Property(rp => rp.IsPublic)
            .IsRequired();

        builder.Property(rp => rp.AcceptVisitors)
            .IsRequired();

        builder.Property(rp => rp.ShowInDirectory)
            .IsRequired();

        builder.Property(rp => rp.Website)
            .HasMaxLength(500);

        builder.Property(rp => rp.YouTubeChannel)
            .HasMaxLength(500);

        builder.HasIndex(rp => rp.OrganizationId)
            .IsUnique()
            .HasFilter("\"DeletedAt\" IS NULL");

        // Indexes DeletedAt itself, covering queries that select live or deleted profiles.
        builder.HasIndex(rp => rp.DeletedAt);

        // NoAction means deleting an Organization is neither cascaded to profiles nor set to null.
        // The database refuses the delete while a profile still references that organization.
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(rp => rp.OrganizationId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}

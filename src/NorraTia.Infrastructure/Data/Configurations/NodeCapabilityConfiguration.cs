using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for NodeCapability entity.
///
/// Indexes:
/// 1. PublicId: globally unique WHERE DeletedAt IS NULL
/// 2. (NodeId, CommodityCode, LoadType, OrganizationId): unique WHERE DeletedAt IS NULL
///
/// OrganizationId is nullable (IsRequired(false)) to support Global/System nodes.
/// </summary>
public class NodeCapabilityConfiguration : BaseEntityConfiguration<NodeCapability>
{
    /// <summary>
    /// Same soft-delete and null-organization pattern as ModeDefinitionConfiguration.
    /// </summary>
    public override void Configure(EntityTypeBuilder<NodeCapability> builder)
    {
        base.Configure(builder);

        builder.ToTable("NodeCapabilities", "dbo");

        builder.Property(e => e.OrganizationId)
            .IsRequired(false); // Nullable — supports Global/System nodes

        // CommodityCode, LoadType and OrganizationId are all part of the unique key. Changing the
        // length of any of the three changes the index, and the combined key must stay under SQL
        // Server's index key size limit.
        builder.Property(e => e.CommodityCode)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(e => e.LoadType)
            .IsRequired()
            .HasMaxLength(50);

        // Precision 14,2 allows up to 999,999,999,999.99 in whatever ThroughputUnit names.
        builder.Property(e => e.MaxThroughputPerDay)
            .HasPrecision(14, 2);

        builder.Property(e => e.ThroughputUnit)
            .IsRequired()
            .HasMaxLength(20);

        // Navigation: NodeCapability → EconomyNode
        builder.HasOne(x => x.Node)
            .WithMany()
            .HasForeignKey(x => x.NodeId)
            .OnDelete(DeleteBehavior.Restrict);

        // Navigation: NodeCapability → Organization (nullable, no navigation property)
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // Index 1: PublicId — globally unique
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Index 2: One capability per commodity+loadType per node per org
        builder.HasIndex(e => new { e.NodeId, e.CommodityCode, e.LoadType, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
    }
}

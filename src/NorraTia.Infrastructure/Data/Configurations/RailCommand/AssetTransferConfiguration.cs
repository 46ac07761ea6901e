/*
 * Maps asset transfer records to the AssetTransfers table on top of the shared base mapping, with
 * organization, movement event, asset and reason required and the group, position and waybill
 * columns optional. Its indexes serve lookups by organization, by movement event and by waybill,
 * and list an asset's transfers in creation order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core configuration for <see cref="AssetTransfer"/>.
/// Maps to dbo.AssetTransfers.
/// </summary>
public class AssetTransferConfiguration : BaseEntityConfiguration<AssetTransfer>
{
    public override void Configure(EntityTypeBuilder<AssetTransfer> builder)
    {
        base.Configure(builder);

        builder.ToTable("AssetTransfers");

        builder.Property(t => t.OrganizationId).IsRequired();
        builder.Property(t => t.MovementEventId).IsRequired();
        builder.Property(t => t.AssetId).IsRequired();
        builder.Property(t => t.FromGroupId);
        builder.Property(t => t.ToGroupId);
        builder.Property(t => t.PositionInDestination);

        // HasConversion<byte> stores the reason enum as its numeric value in a one-byte column, so
        // each reason value must fit between 0 and 255.
        builder.Property(t => t.Reason)
            .IsRequired()
            .HasConversion<byte>();

        builder.Property(t => t.WaybillId);

        builder.Property(t => t.Notes).HasMaxLength(500);

        builder.HasIndex(t => t.OrganizationId)
            .HasDatabaseName("IX_AssetTransfers_OrganizationId");

        builder.HasIndex(t => t.MovementEventId)
            .HasDatabaseName("IX_AssetTransfers_MovementEventId");

        builder.HasIndex(t => new { t.AssetId, t.CreatedAt })
            .HasDatabaseName("IX_AssetTransfers_AssetId_CreatedAt");

        // Filtering out NULL rows keeps transfers without a waybill out of this index.
        builder.HasIndex(t => t.WaybillId)
            .HasFilter("[WaybillId] IS NOT NULL")
            .HasDatabaseName("IX_AssetTransfers_WaybillId");
    }
}

/*
 * Maps TransferPoint to the TransferPoints table in the default schema, after the base mapping. It
 * requires organization, layout, graph node and a name of up to 200 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

public class TransferPointConfiguration : BaseEntityConfiguration<TransferPoint>
{
    public override void Configure(EntityTypeBuilder<TransferPoint> builder)
    {
        base.Configure(builder);
        builder.ToTable("TransferPoints");
        builder.Property(t => t.OrganizationId).IsRequired();
        builder.Property(t => t.LayoutId).IsRequired();
        builder.Property(t => t.GraphNodeId).IsRequired();
        builder.Property(t => t.Name).IsRequired().HasMaxLength(200);
        builder.HasIndex(t => t.OrganizationId).HasDatabaseName("IX_TransferPoints_OrganizationId");
        // These filtered indexes leave out rows whose DeletedAt is set. Neither index is unique,
        // so several live transfer points may share a layout or graph node.
        builder.HasIndex(t => t.LayoutId).HasFilter("[DeletedAt] IS NULL").HasDatabaseName("IX_TransferPoints_LayoutId");
        builder.HasIndex(t => t.GraphNodeId).HasFilter("[DeletedAt] IS NULL").HasDatabaseName("IX_TransferPoints_GraphNodeId");
    }
}

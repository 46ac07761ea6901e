using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF mapping for <see cref="ControlTable"/> — control table hosted at a
/// graph node.
/// <para>No FK to the graph node is mapped here; the unique filtered index on
/// <c>GraphNodeId</c> enforces one table per node at the database level.
/// Soft-delete of members when the table is soft-deleted is service-enforced —
/// EF cannot cascade soft-deletes.</para></summary>
public class ControlTableConfiguration : BaseEntityConfiguration<ControlTable>
{
    public override void Configure(EntityTypeBuilder<ControlTable> builder)
    {
        base.Configure(builder);

        builder.ToTable("ControlTables");

        // Members carry their own OrganizationId, which nothing here checks against the table's.
        builder.Property(c => c.OrganizationId).IsRequired();
        builder.Property(c => c.LayoutId).IsRequired();
        builder.Property(c => c.GraphNodeId).IsRequired();
        builder.Property(c => c.Name).IsRequired().HasMaxLength(200);

        // 1:N members (cascade delete member rows when the parent row is
        // hard-deleted at the DB level). Soft-delete cascades are
        // service-enforced (EF cannot cascade soft-deletes).
        builder.HasMany(c => c.Members)
            .WithOne()
            .HasForeignKey(m => m.ControlTableId)
            .OnDelete(DeleteBehavior.Cascade);

        // Unfiltered, so soft-deleted tables are still reached through this index.
        builder.HasIndex(c => c.OrganizationId)
            .HasDatabaseName("IX_ControlTables_OrganizationId");
        builder.HasIndex(c => c.LayoutId)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_ControlTables_LayoutId");
        // At most one live table per GraphNodeId; soft-deleting the table frees the node for a new
        // one.
        builder.HasIndex(c => c.GraphNodeId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_ControlTables_GraphNodeId");
    }
}

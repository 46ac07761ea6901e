using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF mapping for <see cref="ControlTableMember"/> — association rows under
/// a <see cref="ControlTable"/>.
/// <para>Soft-delete of the owning table does NOT cascade these rows
/// automatically (EF cannot cascade soft-deletes). Filtered indexes on
/// <c>GraphNodeId</c>/<c>RouteId</c>/<c>BaseMemberId</c> exclude
/// soft-deleted rows and nulls.</para></summary>
public class ControlTableMemberConfiguration : BaseEntityConfiguration<ControlTableMember>
{
    public override void Configure(EntityTypeBuilder<ControlTableMember> builder)
    {
        base.Configure(builder);

        builder.ToTable("ControlTableMembers");

        builder.Property(m => m.OrganizationId).IsRequired();
        builder.Property(m => m.ControlTableId).IsRequired();

        builder.Property(m => m.Role)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        // Self-reference to the base member. Restrict: a base member that is
        // still referenced cannot be deleted.
        builder.HasOne<ControlTableMember>()
            .WithMany()
            .HasForeignKey(m => m.BaseMemberId)
            .OnDelete(DeleteBehavior.Restrict);

        // Filtered indexes (soft-delete-aware).
        builder.HasIndex(m => m.OrganizationId)
            .HasDatabaseName("IX_ControlTableMembers_OrganizationId");

        builder.HasIndex(m => m.ControlTableId)
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_ControlTableMembers_ControlTableId");

        // IS NOT NULL keeps members with no node out of the index; queries need the same predicate
        // to use it.
        builder.HasIndex(m => m.GraphNodeId)
            .HasFilter("[DeletedAt] IS NULL AND [GraphNodeId] IS NOT NULL")
            .HasDatabaseName("IX_ControlTableMembers_GraphNodeId");

        builder.HasIndex(m => m.RouteId)
            .HasFilter("[DeletedAt] IS NULL AND [RouteId] IS NOT NULL")
            .HasDatabaseName("IX_ControlTableMembers_RouteId");

        // Supports finding members that derive from a given base member before that base is
        // removed.
        builder.HasIndex(m => m.BaseMemberId)
            .HasFilter("[DeletedAt] IS NULL AND [BaseMemberId] IS NOT NULL")
            .HasDatabaseName("IX_ControlTableMembers_BaseMemberId");
    }
}

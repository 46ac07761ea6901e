/*
 * Maps GroupMember rows, each placing an asset at a Position within a group. Two filtered unique
 * indexes keep positions distinct within a group and keep an asset in one group at a time. Rows
 * with DeletedAt set fall outside both, so soft-deleting a member frees its position and its
 * asset.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>EF configuration for <see cref="GroupMember"/>.</summary>
public class GroupMemberConfiguration : BaseEntityConfiguration<GroupMember>
{
    public override void Configure(EntityTypeBuilder<GroupMember> builder)
    {
        base.Configure(builder);

        builder.ToTable("GroupMembers");

        builder.Property(m => m.OrganizationId).IsRequired();
        builder.Property(m => m.GroupId).IsRequired();
        builder.Property(m => m.AssetId).IsRequired();
        builder.Property(m => m.Position).IsRequired();
        // When FacingDirection is left at 0, EF omits it on insert and the database default of 0
        // applies.
        builder.Property(m => m.FacingDirection)
            .IsRequired()
            .HasDefaultValue((byte)0);
        builder.Property(m => m.AddedAt).IsRequired();

        builder.Property(m => m.Notes)
            .HasMaxLength(500);

        builder.HasIndex(m => m.OrganizationId)
            .HasDatabaseName("IX_GroupMembers_OrganizationId");
        // For example, with active members at positions 0 and 1, adding another member at position
        // 1 fails until the existing row gets a DeletedAt value.
        builder.HasIndex(m => new { m.GroupId, m.Position })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_GroupMembers_GroupId_Position");
        // Enforces "each asset belongs to at most one Group at a time".
        builder.HasIndex(m => m.AssetId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_GroupMembers_AssetId_Active");
    }
}

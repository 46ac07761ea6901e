/*
 * Maps Connection, a directed link from a follower user to a followed user, onto the Connections
 * table with a plain Id key, and calls no base configuration, so no soft-delete filter applies.
 * Both user keys are required and use Restrict delete. A unique index on the ordered pair allows
 * one link per direction, so A following B and B following A are two separate rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class ConnectionConfiguration : IEntityTypeConfiguration<Connection>
{
    public void Configure(EntityTypeBuilder<Connection> builder)
    {
        builder.ToTable("Connections");

        builder.HasKey(c => c.Id);

        builder.Property(c => c.FollowerUserId)
            .IsRequired();

        builder.Property(c => c.FollowedUserId)
            .IsRequired();

        builder.Property(c => c.ConnectedAt)
            .IsRequired();

        builder.Property(c => c.OrganizationId)
            .IsRequired();

        builder.Property(c => c.CreatedAt)
            .IsRequired();

        builder.Property(c => c.UpdatedAt)
            .IsRequired();

        // Foreign key relationships
        builder.HasOne(c => c.FollowerUser)
            .WithMany()
            .HasForeignKey(c => c.FollowerUserId)
            .OnDelete(DeleteBehavior.Restrict);

        // With Restrict, deleting a referenced user fails while any connection still names it, so
        // connections must be removed first.
        builder.HasOne(c => c.FollowedUser)
            .WithMany()
            .HasForeignKey(c => c.FollowedUserId)
            .OnDelete(DeleteBehavior.Restrict);

        // Indexes for performance
        builder.HasIndex(c => c.FollowerUserId)
            .HasDatabaseName("IX_Connections_FollowerUserId");

        // This index serves "who follows this user" lookups; the composite index below leads with
        // FollowerUserId, so it cannot serve them.
        builder.HasIndex(c => c.FollowedUserId)
            .HasDatabaseName("IX_Connections_FollowedUserId");

        // Unique constraint to prevent duplicate connections
        builder.HasIndex(c => new { c.FollowerUserId, c.FollowedUserId })
            .IsUnique()
            .HasDatabaseName("IX_Connections_FollowerUserId_FollowedUserId");
    }
}

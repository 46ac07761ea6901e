/*
 * Maps founding members to FoundingMembers and links each one to a user and an organization with
 * restricted deletes. Two unique indexes with no filter enforce the badge rule and the rule of one
 * badge per user in each organization. The remaining indexes cover only rows whose DeletedAt is
 * null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Founding members: badge number is unique, and each user holds at most one badge per organization.
/// </summary>
public class FoundingMemberConfiguration : BaseEntityConfiguration<FoundingMember>
{
    public override void Configure(EntityTypeBuilder<FoundingMember> builder)
    {
        base.Configure(builder);

        builder.ToTable("FoundingMembers");

        builder.Property(fm => fm.UserId).IsRequired();
        builder.Property(fm => fm.OrganizationId).IsRequired();
        builder.Property(fm => fm.BadgeNumber).IsRequired();
        builder.Property(fm => fm.JoinedAt).IsRequired();
        builder.Property(fm => fm.DiscountCouponId).IsRequired().HasMaxLength(100);
        builder.Property(fm => fm.IsActive).IsRequired().HasDefaultValue(true);

        // These unique indexes have no DeletedAt filter, so a soft-deleted member still holds its
        // badge number and still blocks the same user from rejoining that organization.
        builder.HasIndex(fm => fm.BadgeNumber)
            .IsUnique()
            .HasDatabaseName("UQ_FoundingMembers_BadgeNumber");

        builder.HasIndex(fm => new { fm.UserId, fm.OrganizationId })
            .IsUnique()
            .HasDatabaseName("UQ_FoundingMembers_UserOrganization");

        builder.HasIndex(fm => fm.OrganizationId)
            .HasFilter("\"DeletedAt\" IS NULL")
            .HasDatabaseName("IX_FoundingMembers_OrganizationId_Active");

        builder.HasIndex(fm => fm.UserId)
            .HasFilter("\"DeletedAt\" IS NULL")
            .HasDatabaseName("IX_FoundingMembers_UserId_Active");

        // IsActive comes first, so lookups of active members ordered or bounded by JoinedAt can
        // use this index.
        builder.HasIndex(fm => new { fm.IsActive, fm.JoinedAt })
            .HasFilter("\"DeletedAt\" IS NULL")
            .HasDatabaseName("IX_FoundingMembers_IsActive_JoinedAt");

        builder.HasIndex(fm => fm.DiscountCouponId)
            .HasFilter("\"DeletedAt\" IS NULL")
            .HasDatabaseName("IX_FoundingMembers_DiscountCouponId");

        // Restrict stops a user or an organization from being deleted while any founding member
        // row, deleted or not, still refers to it.
        builder.HasOne(fm => fm.User)
            .WithMany()
            .HasForeignKey(fm => fm.UserId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(fm => fm.Organization)
            .WithMany()
            .HasForeignKey(fm => fm.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

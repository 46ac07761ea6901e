/*
 * Maps an audit log of subscription plan changes. Each row records the organization, its
 * subscription, the previous and new plan, the user who made the change and a required note. It
 * implements IEntityTypeConfiguration directly instead of the shared base configuration, so the
 * key and every column are declared here and no soft-delete filter applies. Every foreign key uses
 * Restrict, so a history row blocks deletion of anything it references.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Data.Configurations;

public class SubscriptionChangeHistoryConfiguration : IEntityTypeConfiguration<SubscriptionChangeHistory>
{
    public void Configure(EntityTypeBuilder<SubscriptionChangeHistory> builder)
    {
        builder.ToTable("SubscriptionChangeHistories");

        builder.HasKey(x => x.Id);

        // PublicId is a second identifier beside Id. It is capped at 26 characters and kept unique
        // across all rows by the index below.
        builder.Property(x => x.PublicId)
            .IsRequired()
            .HasMaxLength(26);

        builder.Property(x => x.OrganizationId)
            .IsRequired();

        builder.Property(x => x.OrganizationSubscriptionId)
            .IsRequired();

        builder.Property(x => x.NewPlanId)
            .IsRequired();

        builder.Property(x => x.AdminNote)
            .HasMaxLength(2000)
            .IsRequired();

        builder.Property(x => x.ChangedByUserId)
            .IsRequired();

        builder.Property(x => x.ChangedAt)
            .IsRequired();

        builder.Property(x => x.CreatedAt)
            .IsRequired();

        builder.HasIndex(x => x.PublicId).IsUnique();
        // These plain indexes support lookups by organization, by subscription or by ChangedAt
        // alone.
        builder.HasIndex(x => x.OrganizationId);
        builder.HasIndex(x => x.OrganizationSubscriptionId);
        builder.HasIndex(x => x.ChangedAt);

        builder.HasOne<Organization>(x => x.Organization)
            .WithMany()
            .HasForeignKey(x => x.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<OrganizationSubscription>(x => x.OrganizationSubscription)
            .WithMany()
            .HasForeignKey(x => x.OrganizationSubscriptionId)
            .OnDelete(DeleteBehavior.Restrict);

        // Both plan links target SubscriptionPlan, so each is bound to its own navigation and key.
        // PreviousPlanId, unlike NewPlanId, is not marked required here.
        builder.HasOne<SubscriptionPlan>(x => x.PreviousPlan)
            .WithMany()
            .HasForeignKey(x => x.PreviousPlanId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<SubscriptionPlan>(x => x.NewPlan)
            .WithMany()
            .HasForeignKey(x => x.NewPlanId)
            .OnDelete(DeleteBehavior.Restrict);

        // Neither side has a navigation, so this only adds the foreign key from ChangedByUserId to
        // the user table. A user with recorded changes cannot be deleted.
        builder.HasOne<ApplicationUser>()
            .WithMany()
            .HasForeignKey(x => x.ChangedByUserId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

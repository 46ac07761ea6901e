/*
 * Maps notifications to the Notifications table, stores enum fields as text, links each row to an
 * organization and indexes the per-user access paths.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for the Notification entity.
/// </summary>
public class NotificationConfiguration : IEntityTypeConfiguration<Notification>
{
    public void Configure(EntityTypeBuilder<Notification> builder)
    {
        builder.ToTable("Notifications");

        // Primary key
        builder.HasKey(n => n.Id);

        // Properties
        builder.Property(n => n.Type)
            .HasConversion<string>()
            .HasMaxLength(50);

        // Category, like Type above, is saved as its enum member name, so renaming a member leaves
        // stored rows that no longer convert; names must fit in 50 characters.
        builder.Property(n => n.Category)
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(n => n.Priority)
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(n => n.Title)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(n => n.EntityType)
            .HasMaxLength(100);

        builder.Property(n => n.SenderName)
            .HasMaxLength(255);

        builder.Property(n => n.GroupKey)
            .HasMaxLength(255);

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(n => n.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Indexes
        builder.HasIndex(n => n.UserId);
        // This indexes the foreign key. The Organization link above uses Restrict, so deleting an
        // organization that still has notifications fails instead of removing them.
        builder.HasIndex(n => n.OrganizationId);
        builder.HasIndex(n => new { n.UserId, n.IsRead });
        // A user's rows sit ordered by CreatedAt in this index, so a time-sorted list for one user
        // can be read without a separate sort.
        builder.HasIndex(n => new { n.UserId, n.CreatedAt });
    }
}

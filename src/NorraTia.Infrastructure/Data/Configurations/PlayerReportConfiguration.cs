/*
 * Maps the PlayerReport entity to a PlayerReports table directly through IEntityTypeConfiguration,
 * without the base configuration the other mappings use. It links each report to its organization,
 * four user roles and an optional duplicate report. Category, Severity and Status are stored as
 * enum names. Five indexes filtered on DeletedAt serve the queue, history and assignment lookups.
 * The configuration adds no query filter of its own, so filtering out soft-deleted reports is left
 * to the queries themselves.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PlayerReportConfiguration : IEntityTypeConfiguration<PlayerReport>
{
    /// <summary>
    /// Every relationship except the assigned moderator uses Restrict, so deleting an organization,
    /// a reporter, a reported player, a reviewer or an original report fails while reports still
    /// reference it. Deleting the assigned moderator instead sets AssignedToModeratorId to null,
    /// which returns the report to an unassigned state and drops it from the stale-assignment
    /// index.
    /// </summary>
    public void Configure(EntityTypeBuilder<PlayerReport> builder)
    {
        // No schema is given, so the table goes in the model's default schema.
        builder.ToTable("PlayerReports");
        // The key is declared here because this class does not inherit the base configuration.
        builder.HasKey(pr => pr.Id);

        // Organization
        builder.HasOne<Organization>(pr => pr.Organization)
            .WithMany()
            .HasForeignKey(pr => pr.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Reporter
        builder.HasOne<ApplicationUser>(pr => pr.Reporter)
            .WithMany()
            .HasForeignKey(pr => pr.ReporterId)
            .OnDelete(DeleteBehavior.Restrict);

        // Reported player
        builder.HasOne<ApplicationUser>(pr => pr.ReportedPlayer)
            .WithMany()
            .HasForeignKey(pr => pr.ReportedPlayerId)
            .OnDelete(DeleteBehavior.Restrict);

        // Assigned moderator
        builder.HasOne<ApplicationUser>(pr => pr.AssignedToModerator)
            .WithMany()
            .HasForeignKey(pr => pr.AssignedToModeratorId)
            .OnDelete(DeleteBehavior.SetNull);

        // Reviewer who resolved the report
        builder.HasOne<ApplicationUser>(pr => pr.Reviewer)
            .WithMany()
            .HasForeignKey(pr => pr.ReviewedBy)
            .OnDelete(DeleteBehavior.Restrict);

        // Duplicate of report (self-reference)
        builder.HasOne<PlayerReport>(pr => pr.DuplicateOfReport)
            .WithMany()
            .HasForeignKey(pr => pr.DuplicateOfReportId)
            .OnDelete(DeleteBehavior.Restrict);

        // Enum names are stored as text, so renaming a member breaks existing rows. A member name
        // longer than the column size (50 for Category, 20 for Severity and Status) would fail to
        // save.
        builder.Property(pr => pr.Category)
            .HasMaxLength(50)
            .HasConversion<string>()
            .IsRequired();

        builder.Property(pr => pr.Severity)
            .HasMaxLength(20)
            .HasConversion<string>()
            .IsRequired();

        // Status is a key column in four of the five indexes, so its stored names drive every
        // queue and history lookup.
        builder.Property(pr => pr.Status)
            .HasMaxLength(20)
            .HasConversion<string>()
            .IsRequired();

        builder.Property(pr => pr.Subcategory).HasMaxLength(50);
        builder.Property(pr => pr.Title).HasMaxLength(200).IsRequired();
        // Description is required but has no length limit set, unlike Title, which is capped at
        // 200.
        builder.Property(pr => pr.Description).IsRequired();
        builder.Property(pr => pr.PageUrl).HasMaxLength(500);
        builder.Property(pr => pr.ComponentContext).HasMaxLength(200);
        builder.Property(pr => pr.ChatLogUrl).HasMaxLength(500);
        // Priority has no conversion here and is the second column of the platform queue index, so
        // queue order within a status follows its stored value.
        builder.Property(pr => pr.Priority).HasMaxLength(20);
        builder.Property(pr => pr.ActionTaken).HasMaxLength(50);

        // Filtered index for org queue page
        builder.HasIndex(pr => new { pr.OrganizationId, pr.Status })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_PlayerReports_OrganizationId_Status");

        // Filtered index for platform moderator queue (Status, Priority, SubmittedAt)
        builder.HasIndex(pr => new { pr.Status, pr.Priority, pr.SubmittedAt })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_PlayerReports_Status_Priority")
            .IsDescending(false, false, true);

        // Filtered index for history page (reported player lookup)
        builder.HasIndex(pr => new { pr.ReportedPlayerId, pr.Status })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_PlayerReports_ReportedPlayer");

        // Filtered index for "my reports" page
        builder.HasIndex(pr => new { pr.ReporterId, pr.SubmittedAt })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_PlayerReports_Reporter")
            .IsDescending(false, true);

        // Stale-assignment scanner index
        builder.HasIndex(pr => new { pr.AssignedToModeratorId, pr.Status })
            .HasFilter("[AssignedToModeratorId] IS NOT NULL AND [DeletedAt] IS NULL")
            .HasDatabaseName("IX_PlayerReports_AssignedModerator");
    }
}

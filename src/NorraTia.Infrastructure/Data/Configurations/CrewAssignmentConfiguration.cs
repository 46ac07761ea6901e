/*
 * Maps crew assignments to the CrewAssignments table after the shared base configuration, storing
 * role and status enums as their names. Each assignment is tied to an organization that cannot be
 * deleted while assignments reference it. Most indexes leave out soft-deleted rows, and two
 * further narrow to active assignments, one of them serving lookup by organization, DCC address
 * and connection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configures persistence for <see cref="CrewAssignment"/>.
/// </summary>
public class CrewAssignmentConfiguration : BaseEntityConfiguration<CrewAssignment>
{
    public override void Configure(EntityTypeBuilder<CrewAssignment> builder)
    {
        base.Configure(builder);

        builder.ToTable("CrewAssignments");

        builder.Property(a => a.OrganizationId).IsRequired();
        builder.Property(a => a.CrewMemberId).IsRequired();
        builder.Property(a => a.TrainId).IsRequired();
        builder.Property(a => a.CrewChangePointId);

        builder.Property(a => a.DccAddress).IsRequired();
        builder.Property(a => a.ConnectionId);

        builder.Property(a => a.Role)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50)
            .HasDefaultValue(CrewRole.Engineer);

        builder.Property(a => a.AssignedByUserId);
        builder.Property(a => a.AssignedAtUtc).IsRequired();
        builder.Property(a => a.ReleasedAtUtc);

        // Enum names are stored as text, and the filters below rely on this when they compare
        // [Status] with the literal 'Active'. Renaming that enum member changes what is written,
        // and the filters would no longer match.
        builder.Property(a => a.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(CrewAssignmentStatus.Active);

        builder.Property(a => a.StatusReason).HasMaxLength(500);

        // These members get no columns, so LINQ queries that filter or sort on them cannot be
        // translated to SQL.
        builder.Ignore(a => a.IsActive);
        builder.Ignore(a => a.DurationMinutes);

        builder.HasIndex(a => a.OrganizationId)
            .HasDatabaseName("IX_CrewAssignments_OrganizationId_Active")
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(a => a.PublicId)
            .IsUnique()
            .HasDatabaseName("IX_CrewAssignments_PublicId");

        builder.HasIndex(a => new { a.OrganizationId, a.Status })
            .HasDatabaseName("IX_CrewAssignments_Active")
            .HasFilter("[DeletedAt] IS NULL AND [Status] = 'Active'");

        // CrewMemberId ascending with AssignedAtUtc descending puts each crew member's newest
        // assignment first in the index.
        builder.HasIndex(a => new { a.CrewMemberId, a.AssignedAtUtc })
            .HasDatabaseName("IX_CrewAssignments_CrewMember")
            .IsDescending(false, true)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(a => new { a.TrainId, a.Status })
            .HasDatabaseName("IX_CrewAssignments_Train")
            .HasFilter("[DeletedAt] IS NULL");

        // Only undeleted rows with Active status enter this index, so looking up assignments for
        // an address and connection within an organization skips rows of any other status.
        builder.HasIndex(a => new { a.OrganizationId, a.DccAddress, a.ConnectionId })
            .HasDatabaseName("IX_CrewAssignments_Routing")
            .HasFilter("[DeletedAt] IS NULL AND [Status] = 'Active'");

        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(a => a.OrganizationId)
            .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
    }
}

/*
 * Maps NPC session assignments to the NpcSessionAssignments table. Each row records a job within
 * an ops session, with optional NPC persona fields and player claim fields. The file sets column
 * rules, database defaults and indexes, and an optional persona link, on top of the shared base
 * entity setup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class NpcAssignmentConfiguration : BaseEntityConfiguration<NpcSessionAssignment>
{
    /// <summary>
    /// Besides column rules, this converts IdleTimeout to its tick count on write and back to a
    /// TimeSpan on read. One tick is 100 nanoseconds, so a 15-minute timeout is saved as
    /// 9,000,000,000.
    /// </summary>
    public override void Configure(EntityTypeBuilder<NpcSessionAssignment> builder)
    {
        // Runs the shared base mapping first. Settings below are applied afterwards on the same
        // builder, so they take effect over any earlier setting for the same facet.
        base.Configure(builder);

        builder.ToTable("NpcSessionAssignments");

        // Required fields
        builder.Property(a => a.OrganizationId)
            .IsRequired();

        builder.Property(a => a.OpsSessionId)
            .IsRequired();

        // JobId is capped at 100 characters. Together with OpsSessionId it forms the unique key
        // declared further down.
        builder.Property(a => a.JobId)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(a => a.JobName)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(a => a.Role)
            .IsRequired();

        builder.Property(a => a.TrafficLevel)
            .IsRequired();

        // The database default NpcAuto applies when EF leaves the column out of an insert, which
        // it does when the property holds its CLR default.
        builder.Property(a => a.Mode)
            .IsRequired()
            .HasDefaultValue(Domain.Enums.JobAssignmentMode.NpcAuto);

        // Optional NPC fields
        builder.Property(a => a.NpcPersonaId);
        builder.Property(a => a.NpcStartedAt);

        // Optional Player fields (claimed during session)
        builder.Property(a => a.PlayerId);
        // These player fields are not marked required, so whether they accept null follows the
        // entity's property types.
        builder.Property(a => a.PlayerOrganizationId);
        builder.Property(a => a.PlayerClaimedAt);
        builder.Property(a => a.PlayerLastActivityAt);

        // Timeout
        builder.Property(a => a.IdleTimeout)
            .IsRequired()
            .HasConversion(
                v => v.Ticks,
                v => TimeSpan.FromTicks(v));

        // Handoff state
        builder.Property(a => a.HandoffContext)
            .HasColumnType("nvarchar(max)");

        // Optional location override
        builder.Property(a => a.Location)
            .HasMaxLength(255);

        // Status
        builder.Property(a => a.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        // The default 0 matches a numeric property's CLR default, so an unset priority is stored
        // as 0 whether or not EF sends the value.
        builder.Property(a => a.Priority)
            .IsRequired()
            .HasDefaultValue(0);

        // Indexes
        builder.HasIndex(a => a.OrganizationId);
        builder.HasIndex(a => a.OpsSessionId);
        // The persona relationship below uses Restrict, so deleting a persona that assignments
        // still reference is refused.
        builder.HasIndex(a => a.NpcPersonaId);
        // Each (OpsSessionId, JobId) pair may appear once, so a second assignment for the same job
        // in one session fails at SaveChanges with a unique-constraint error.
        builder.HasIndex(a => a.PlayerId);

        // Unique: one assignment per job per session
        builder.HasIndex(a => new { a.OpsSessionId, a.JobId })
            .IsUnique();

        // Index for finding active player/NPC assignments
        builder.HasIndex(a => new { a.OpsSessionId, a.Role, a.IsActive });

        // Relationship to NpcPersona (optional)
        builder.HasOne(a => a.NpcPersona)
            .WithMany()
            .HasForeignKey(a => a.NpcPersonaId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

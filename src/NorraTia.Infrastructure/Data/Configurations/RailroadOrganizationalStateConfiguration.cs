/*
 * Maps time-stamped, organization-level snapshots of reputation, morale and board-confidence
 * scores to dbo.RailroadOrganizationalState. After the base configuration, AsOf and each score
 * column are required, and TriggerReason is optional text of up to 50 characters. Soft-deleted
 * rows are excluded from both indexes and from ordinary queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration for the RailroadOrganizationalState entity.
/// </summary>
public class RailroadOrganizationalStateConfiguration : BaseEntityConfiguration<RailroadOrganizationalState>
{
    public override void Configure(EntityTypeBuilder<RailroadOrganizationalState> builder)
    {
        base.Configure(builder);

        builder.ToTable("RailroadOrganizationalState", "dbo");

        // === Properties ===

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.AsOf)
            .IsRequired();

        builder.Property(e => e.OnTimeReputation)
            .IsRequired();

        builder.Property(e => e.SafetyReputation)
            .IsRequired();

        builder.Property(e => e.ServiceReputation)
            .IsRequired();

        builder.Property(e => e.FinancialReputation)
            .IsRequired();

        builder.Property(e => e.OperationsMorale)
            .IsRequired();

        builder.Property(e => e.MaintenanceMorale)
            .IsRequired();

        builder.Property(e => e.DispatchMorale)
            .IsRequired();

        builder.Property(e => e.ManagementMorale)
            .IsRequired();

        builder.Property(e => e.BoardConfidence)
            .IsRequired();

        builder.Property(e => e.TriggerReason)
            .HasMaxLength(50);

        // === Indexes ===

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Unlike the budget and financial tables, this key has no railroad or quarter. It allows
        // one live snapshot per organization per AsOf value, so two snapshots written with the
        // same AsOf for one organization conflict on UQ_OrgState.
        builder.HasIndex(e => new { e.OrganizationId, e.AsOf })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UQ_OrgState");

        // === Query filter ===

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

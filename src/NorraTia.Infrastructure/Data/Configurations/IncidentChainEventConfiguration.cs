/*
 * Maps the ordered steps of an incident chain to dbo.IncidentChainEvents, each step linked to its
 * chain by IncidentChainId and placed by Sequence.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class IncidentChainEventConfiguration : BaseEntityConfiguration<IncidentChainEvent>
{
    public override void Configure(EntityTypeBuilder<IncidentChainEvent> builder)
    {
        base.Configure(builder);

        builder.ToTable("IncidentChainEvents", "dbo");

        builder.Property(e => e.IncidentChainId).IsRequired();
        builder.Property(e => e.Sequence).IsRequired();
        builder.Property(e => e.OccurredAt).IsRequired();
        builder.Property(e => e.OperationsEventId).IsRequired();
        builder.Property(e => e.StepType).IsRequired().HasConversion<string>().HasMaxLength(50);
        builder.Property(e => e.StepCostMicroCents);
        builder.Property(e => e.Payload);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // This unique index has no DeletedAt filter, so a soft-deleted step still holds its
        // sequence number and a new step in the same chain must use another one.
        builder.HasIndex(e => new { e.IncidentChainId, e.Sequence })
            .HasDatabaseName("UQ_IncidentChainEvents_ChainSeq").IsUnique();
        builder.HasIndex(e => new { e.StepType, e.OccurredAt })
            .HasDatabaseName("IX_IncidentChainEvents_ByStepType");
        builder.HasIndex(e => e.OperationsEventId).HasFilter("[DeletedAt] IS NULL");

        // Soft-deleted steps drop out of every query unless it calls IgnoreQueryFilters.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

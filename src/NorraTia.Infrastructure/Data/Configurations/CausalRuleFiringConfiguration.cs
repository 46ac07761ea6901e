using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework Core configuration for
/// <see cref="CausalRuleFiring"/>.
///
/// <para>
/// Index strategy: telemetry inspector queries fire by
/// (CausalRuleId, FiredAtUtc) — the "show me the last 50 firings of
/// rule X" pattern. Firings are not soft-deleted (immutable
/// telemetry). The composite index enables the natural inspector
/// query and the "did rule X fire in window Y?" replay path.
/// </para>
/// </summary>
public class CausalRuleFiringConfiguration : IEntityTypeConfiguration<CausalRuleFiring>
{
    /// <summary>
    /// No base configuration and no query filter here, since firing rows are not soft-deleted.
    /// </summary>
    public void Configure(EntityTypeBuilder<CausalRuleFiring> builder)
    {
        builder.ToTable("CausalRuleFiringLog", "dbo");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.CausalRuleId).IsRequired();
        // BridgeKind and TriggerKind are stored on each firing as well as on its rule, so the log
        // can be filtered on them without a join.
        builder.Property(e => e.BridgeKind)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);
        builder.Property(e => e.TriggerKind)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);
        // Width 20 is narrower than the 32 used for the other enums, so an OutcomeKind name longer
        // than 20 characters will not fit.
        builder.Property(e => e.OutcomeKind)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);
        builder.Property(e => e.TriggerContextJson).IsRequired();
        builder.Property(e => e.TraceJson).IsRequired();
        builder.Property(e => e.FiredAtSimTime).IsRequired();
        builder.Property(e => e.FiredAtUtc).IsRequired();
        builder.Property(e => e.DurationMs).IsRequired();

        // (CausalRuleId, FiredAtUtc) — inspector + replay query.
        builder.HasIndex(e => new { e.CausalRuleId, e.FiredAtUtc });

        // Per-tenant cleanup hook.
        builder.HasIndex(e => new { e.TenantId, e.FiredAtUtc })
            .HasFilter("[TenantId] IS NOT NULL");

        // Restrict means a rule with logged firings cannot be hard-deleted while its firings
        // remain; soft-deleting the rule leaves them in place.
        builder.HasOne<CausalRule>()
            .WithMany()
            .HasForeignKey(e => e.CausalRuleId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

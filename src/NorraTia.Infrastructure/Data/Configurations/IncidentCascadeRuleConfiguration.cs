/*
 * Maps cascade rules, each pairing a trigger event type and severity with a probability and a
 * required JSON body, to dbo.IncidentCascadeRules after the base configuration runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class IncidentCascadeRuleConfiguration : BaseEntityConfiguration<IncidentCascadeRule>
{
    public override void Configure(EntityTypeBuilder<IncidentCascadeRule> builder)
    {
        base.Configure(builder);

        builder.ToTable("IncidentCascadeRules", "dbo");

        builder.Property(e => e.TriggerEventType).IsRequired().HasMaxLength(100);
        // Severity and both era bounds are stored in string form; only the era bounds may be null.
        builder.Property(e => e.Severity).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.EraMin).HasConversion<string>().HasMaxLength(32);
        builder.Property(e => e.EraMax).HasConversion<string>().HasMaxLength(32);
        // decimal(5,4) allows one integer digit and four decimals, so 0.2500 fits and 10 does not.
        builder.Property(e => e.Probability).IsRequired().HasColumnType("decimal(5,4)");
        builder.Property(e => e.CascadeJson).IsRequired();
        builder.Property(e => e.Description).HasMaxLength(500);

        builder.HasIndex(e => e.PublicId).IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.TriggerEventType, e.Severity })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

/*
 * Maps NPC personas to the NpcPersonas table on top of the shared base mapping. Most enum and
 * counter fields get database defaults, the personality value object is flattened into plain
 * columns, and shift times are stored as tick counts. base.Configure runs first, so the settings
 * below are layered over it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Data.Configurations;

public class NpcPersonaConfiguration : BaseEntityConfiguration<NpcPersona>
{
    public override void Configure(EntityTypeBuilder<NpcPersona> builder)
    {
        base.Configure(builder);

        builder.ToTable("NpcPersonas");

        builder.Property(n => n.OrganizationId).IsRequired();

        builder.Property(n => n.Name).IsRequired().HasMaxLength(255);
        builder.Property(n => n.Role).IsRequired();
        // A database default applies only when EF leaves the value out on insert, which it does
        // while the property still holds its CLR default; any other value is written as set.
        builder.Property(n => n.ModelTier).IsRequired().HasDefaultValue(NpcModelTier.Fast);
        builder.Property(n => n.SkillLevel).IsRequired().HasDefaultValue(NpcSkillLevel.Journeyman);
        builder.Property(n => n.Mood).IsRequired().HasDefaultValue(NpcMood.Neutral);
        builder.Property(n => n.State).IsRequired().HasDefaultValue(NpcState.Idle);
        builder.Property(n => n.TrafficLevel).IsRequired();
        builder.Property(n => n.Era).IsRequired();
        builder.Property(n => n.YearsExperience).IsRequired().HasDefaultValue(5);
        builder.Property(n => n.Backstory).HasColumnType("nvarchar(max)");

        // Owned type — NpcPersonality value object
        builder.OwnsOne(n => n.Personality, p =>
        {
            // Explicit column names keep these traits as plain columns in NpcPersonas instead of
            // the Personality_-prefixed names EF gives owned types by default.
            p.Property(x => x.RiskTolerance).HasColumnName("RiskTolerance").IsRequired();
            p.Property(x => x.EfficiencyFocus).HasColumnName("EfficiencyFocus").IsRequired();
            p.Property(x => x.RuleAdherence).HasColumnName("RuleAdherence").IsRequired();
            p.Property(x => x.StressResistance).HasColumnName("StressResistance").IsRequired();
            p.Property(x => x.Cooperation).HasColumnName("Cooperation").IsRequired();
            p.Property(x => x.LearningSpeed).HasColumnName("LearningSpeed").IsRequired();
        });

        // Marking Personality required means each persona must carry one when saved, and EF never
        // loads it as null.
        builder.Navigation(n => n.Personality).IsRequired();

        builder.Property(n => n.SystemPromptAdditions).HasColumnType("nvarchar(max)");
        builder.Property(n => n.IsAvailable).IsRequired().HasDefaultValue(true);
        builder.Property(n => n.CurrentLocation).HasMaxLength(255);
        // A TimeSpan is stored as its tick count in a bigint column, with one tick being 100 ns; a
        // shift start of 08:30 becomes 306,000,000,000.
        builder.Property(n => n.ShiftStart).IsRequired()
            .HasConversion(v => v.Ticks, v => TimeSpan.FromTicks(v));
        builder.Property(n => n.ShiftEnd).IsRequired()
            .HasConversion(v => v.Ticks, v => TimeSpan.FromTicks(v));
        builder.Property(n => n.TotalTokensConsumed).IsRequired().HasDefaultValue(0L);
        // Precision 18,6 allows 12 digits before the decimal point and six after, so a cost such
        // as 0.000125 USD is kept exactly.
        builder.Property(n => n.TotalEstimatedCostUsd).IsRequired().HasPrecision(18, 6).HasDefaultValue(0m);
        builder.Property(n => n.TotalCreditsCharged).IsRequired().HasDefaultValue(0);
        builder.Property(n => n.LastActiveAt);

        builder.HasIndex(n => n.OrganizationId);
        builder.HasIndex(n => n.Role);
        builder.HasIndex(n => n.State);
        // The index leads with Role and then TrafficLevel, so queries filtering on Role alone or
        // on Role and TrafficLevel can also use it.
        builder.HasIndex(n => new { n.Role, n.TrafficLevel, n.IsAvailable });
    }
}

/*
 * Maps SignalLogicRule to panel.SignalLogicRules as a per-organization rule attached to one layout
 * and one signal mast, with optional JSON conditions, enabled and auto-discovered flags, and a
 * priority. All three foreign keys are set up without navigation properties and with Restrict. An
 * organization, layout or signal mast that still has rules cannot be deleted until those rules are
 * removed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.PanelPro;

namespace NorraTia.Infrastructure.Data.Configurations.PanelPro;

/// <summary>
/// EF Core configuration for <see cref="SignalLogicRule"/>.
/// Maps to <c>panel.SignalLogicRules</c> table.
/// </summary>
public class SignalLogicRuleConfiguration : BaseEntityConfiguration<SignalLogicRule>
{
    public override void Configure(EntityTypeBuilder<SignalLogicRule> builder)
    {
        base.Configure(builder);

        builder.ToTable("SignalLogicRules", "panel");

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.LayoutId)
            .IsRequired();

        builder.Property(e => e.SignalMastId)
            .IsRequired();

        // Conditions are optional and limited to 4000 characters, so a longer JSON payload is
        // rejected by the column.
        builder.Property(e => e.ConditionsJson)
            .HasMaxLength(4000);

        builder.Property(e => e.IsAutoDiscovered)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(e => e.IsEnabled)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(e => e.Priority)
            .IsRequired()
            .HasDefaultValue(0);

        // Indexes
        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.LayoutId);
        builder.HasIndex(e => e.SignalMastId);
        // Not unique, so one mast in a layout can carry several rules; the composite serves
        // lookups of a layout's rules for a given mast.
        builder.HasIndex(e => new { e.LayoutId, e.SignalMastId });

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<Layout>()
            .WithMany()
            .HasForeignKey(e => e.LayoutId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<LayoutSignalMast>()
            .WithMany()
            .HasForeignKey(e => e.SignalMastId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

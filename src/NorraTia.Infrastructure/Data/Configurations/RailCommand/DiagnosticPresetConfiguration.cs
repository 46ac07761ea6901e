/*
 * Maps diagnostic presets onto dbo.DiagnosticPresets, marking the speed limits, the clamp and
 * safety-kernel flags and the active flag as required, and adding two unique indexes that only
 * consider live rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>EF mapping for the diagnostic preset catalog
/// (see <see cref="DiagnosticPreset"/>).
/// <para>Filtered-unique on (<c>PresetKey</c>, <c>OrganizationId</c>)
/// excluding soft-deleted rows, so a preset key cannot be duplicated within
/// the same scope.</para></summary>
public class DiagnosticPresetConfiguration : BaseEntityConfiguration<DiagnosticPreset>
{
    public override void Configure(EntityTypeBuilder<DiagnosticPreset> builder)
    {
        base.Configure(builder);

        builder.ToTable("DiagnosticPresets", "dbo");

        builder.Property(e => e.PresetKey).IsRequired().HasMaxLength(50);
        builder.Property(e => e.Description).HasMaxLength(500);
        builder.Property(e => e.MaxSpeedStep).IsRequired();
        builder.Property(e => e.MaxSpeedPercent).IsRequired();
        builder.Property(e => e.RelaxesClamps).IsRequired();
        builder.Property(e => e.BypassesSafetyKernel).IsRequired();
        builder.Property(e => e.ClampProfileJson);
        builder.Property(e => e.IsActive).IsRequired();
        builder.Property(e => e.OrganizationId);

        // Filtered on DeletedAt, so once a preset is soft-deleted its PublicId no longer blocks
        // another live row.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // If OrganizationId is null, SQL Server treats nulls as equal in a unique index, so only
        // one live preset per PresetKey may have no organization.
        builder.HasIndex(e => new { e.PresetKey, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
    }
}

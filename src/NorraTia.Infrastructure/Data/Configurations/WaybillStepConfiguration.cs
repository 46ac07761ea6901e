using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="WaybillStep"/>.
/// One row per leg of a multi-origin/multi-destination waybill.
/// </summary>
public class WaybillStepConfiguration : BaseEntityConfiguration<WaybillStep>
{
    public override void Configure(EntityTypeBuilder<WaybillStep> builder)
    {
        base.Configure(builder);

        builder.ToTable("WaybillSteps");

        builder.Property(s => s.OrganizationId)
            .IsRequired();

        builder.Property(s => s.WaybillId)
            .IsRequired();

        // StepNumber is expected to line up with the waybill's CurrentStepNumber and StepCount,
        // which both start at 1.
        builder.Property(s => s.StepNumber)
            .IsRequired();

        builder.Property(s => s.Commodity)
            .HasMaxLength(100);

        builder.Property(s => s.RouteVia)
            .HasMaxLength(200);

        builder.Property(s => s.SpecialInstructions)
            .HasMaxLength(500);

        // A new step is stored as loaded unless IsLoaded is sent.
        builder.Property(s => s.IsLoaded)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(s => s.LoadedWeight)
            .HasPrecision(18, 2);

        // Each step number can appear only once per waybill. Renumbering steps in a single save
        // can hit this constraint partway through.
        builder.HasIndex(s => new { s.WaybillId, s.StepNumber })
            .IsUnique();

        builder.HasIndex(s => s.OrganizationId);

        // Step → Origin/Destination industries (no cascade — if an industry
        // is deleted we don't want to silently strip the step history).
        builder.HasOne(s => s.OriginIndustry)
            .WithMany()
            .HasForeignKey(s => s.OriginIndustryId)
            .OnDelete(DeleteBehavior.SetNull);

        // SetNull clears the industry on the step but keeps the row, so both foreign keys must
        // stay nullable.
        builder.HasOne(s => s.DestinationIndustry)
            .WithMany()
            .HasForeignKey(s => s.DestinationIndustryId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}

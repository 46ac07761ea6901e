/*
 * Maps CarCard onto the CarCards table for Entity Framework Core. After the shared base setup it
 * fixes column lengths, precisions and database defaults, adds lookup indexes and a per-layout
 * uniqueness rule, and sets what each of five relationships does to cards when the related row is
 * deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations;

public class CarCardConfiguration : BaseEntityConfiguration<CarCard>
{
    public override void Configure(EntityTypeBuilder<CarCard> builder)
    {
        base.Configure(builder);

        builder.ToTable("CarCards");

        builder.Property(c => c.OrganizationId).IsRequired();
        builder.Property(c => c.LayoutId).IsRequired();

        builder.Property(c => c.ReportingMarks).IsRequired().HasMaxLength(50);
        builder.Property(c => c.RoadNumber).HasMaxLength(20);
        builder.Property(c => c.AarCarType).IsRequired().HasMaxLength(10);
        builder.Property(c => c.CarTypeDescription).HasMaxLength(100);
        builder.Property(c => c.HomeRoad).HasMaxLength(50);
        builder.Property(c => c.EmptyReturn).HasMaxLength(100);

        builder.Property(c => c.CapacityLbs);
        builder.Property(c => c.LightWeightLbs);
        // Precision 10 with scale 2 leaves eight digits before the point, so 12345678.99 fits but
        // 123456789 does not.
        builder.Property(c => c.LengthFeet).HasPrecision(10, 2);

        // EF uses the database default only when the inserted value is the property's CLR default;
        // any other value set in code is written as is.
        builder.Property(c => c.Status)
            .IsRequired()
            .HasDefaultValue(CarCardStatus.Available);

        builder.Property(c => c.CurrentLocationDescription).HasMaxLength(200);
        builder.Property(c => c.PocketState).HasMaxLength(20).HasConversion<string>();
        builder.Property(c => c.AssignedTrainSymbol).HasMaxLength(50);

        builder.Property(c => c.Era).HasMaxLength(50);
        builder.Property(c => c.TotalCycles).HasDefaultValue(0);
        builder.Property(c => c.IsForeign).HasDefaultValue(false);

        builder.Property(c => c.PerDiemCharges).HasPrecision(10, 2);

        builder.Property(c => c.Notes).HasMaxLength(2000);

        builder.HasIndex(c => c.OrganizationId);
        builder.HasIndex(c => c.LayoutId);
        builder.HasIndex(c => c.ReportingMarks);
        builder.HasIndex(c => new { c.LayoutId, c.Status });
        // Within one layout each reporting-marks and road-number pair may appear once, so two
        // cards marked ATSF 1234 on the same layout are rejected on save.
        builder.HasIndex(c => new { c.LayoutId, c.ReportingMarks, c.RoadNumber }).IsUnique();
        builder.HasIndex(c => c.RollingStockId);
        builder.HasIndex(c => c.CurrentLocationId);

        builder.HasOne<NorraTia.Domain.Entities.Organization>(c => c.Organization!)
               .WithMany()
               .HasForeignKey(c => c.OrganizationId)
               .OnDelete(DeleteBehavior.Restrict);

        // Deleting a layout also removes its cards, whereas the Restrict above makes deleting an
        // organization that still owns cards fail.
        builder.HasOne<Layout>(c => c.Layout)
               .WithMany()
               .HasForeignKey(c => c.LayoutId)
               .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne<RollingStock>(c => c.RollingStock)
               .WithMany()
               .HasForeignKey(c => c.RollingStockId)
               .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne<LayoutIndustry>(c => c.CurrentLocation)
               .WithMany()
               .HasForeignKey(c => c.CurrentLocationId)
               .OnDelete(DeleteBehavior.SetNull);

        // The foreign key sits on Waybill, so in this one-to-one link one waybill row points at a
        // card, and deleting the card nulls that waybill's CarCardId instead of removing the
        // waybill.
        builder.HasOne<NorraTia.Domain.Entities.Waybill>(c => c.CurrentWaybill)
               .WithOne(w => w.CarCard)
               .HasForeignKey<NorraTia.Domain.Entities.Waybill>(w => w.CarCardId)
               .OnDelete(DeleteBehavior.SetNull);

        builder.Ignore(c => c.WaybillHistory);
    }
}

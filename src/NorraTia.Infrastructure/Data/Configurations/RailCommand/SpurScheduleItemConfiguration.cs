using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core fluent configuration for <see cref="SpurScheduleItem"/>. Enforces
/// a filtered unique index on <c>(SpurScheduleId, Sequence)</c> so a single
/// parent schedule cannot contain two items at the same sequence position.
/// The demand/ship load FKs, and the optional train-description FK, are all
/// configured Restrict so the referenced rows cannot be deleted while items
/// still point at them.
/// </summary>
public class SpurScheduleItemConfiguration : BaseEntityConfiguration<SpurScheduleItem>
{
    public override void Configure(EntityTypeBuilder<SpurScheduleItem> builder)
    {
        base.Configure(builder);

        builder.ToTable("SpurScheduleItems");

        builder.Property(i => i.OrganizationId).IsRequired();
        builder.Property(i => i.SpurScheduleId).IsRequired();

        builder.Property(i => i.CarTypeCode)
            .IsRequired()
            .HasMaxLength(100);

        // Restrict on both load FKs means a load definition still used as a demand or ship load on
        // any item cannot be deleted.
        builder.HasOne<CarLoadDefinition>()
            .WithMany()
            .HasForeignKey(i => i.DemandLoadId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<CarLoadDefinition>()
            .WithMany()
            .HasForeignKey(i => i.ShipLoadId)
            .OnDelete(DeleteBehavior.Restrict);

        // The FK is optional; items without a train description do not take part in this rule.
        builder.HasOne<TrainDescription>()
            .WithMany()
            .HasForeignKey(i => i.TrainDescriptionId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(i => i.OrganizationId)
            .HasDatabaseName("IX_SpurScheduleItems_OrganizationId");

        // Uniqueness counts only live items, so a soft-deleted item frees its sequence slot. Two
        // live items sharing a sequence in the same schedule make the save fail.
        builder.HasIndex(i => new { i.SpurScheduleId, i.Sequence })
            .HasDatabaseName("UX_SpurScheduleItems_Schedule_Sequence")
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // The index holds only live items that name a train description; items with a NULL value
        // are left out.
        builder.HasIndex(i => i.TrainDescriptionId)
            .HasDatabaseName("IX_SpurScheduleItems_TrainDescriptionId")
            .HasFilter("[DeletedAt] IS NULL AND [TrainDescriptionId] IS NOT NULL");
    }
}

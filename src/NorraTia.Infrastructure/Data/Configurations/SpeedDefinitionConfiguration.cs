/*
 * Maps speed definitions, which a signaling system lists under SpeedDefinitions. Their cascade
 * delete is set from the system side in SignalingSystemConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class SpeedDefinitionConfiguration : BaseEntityConfiguration<SpeedDefinition>
{
    public override void Configure(EntityTypeBuilder<SpeedDefinition> builder)
    {
        base.Configure(builder);
        builder.ToTable("SpeedDefinitions");

        builder.Property(sd => sd.SignalingSystemId).IsRequired();
        builder.Property(sd => sd.SpeedCode).IsRequired().HasMaxLength(50);
        builder.Property(sd => sd.Description).HasMaxLength(500);

        // A speed code is unique within one system only among rows with a null DeletedAt. Two
        // systems may both define the same code, and a deleted code can be reused.
        builder.HasIndex(sd => new { sd.SignalingSystemId, sd.SpeedCode })
            .IsUnique().HasFilter("[DeletedAt] IS NULL");
    }
}

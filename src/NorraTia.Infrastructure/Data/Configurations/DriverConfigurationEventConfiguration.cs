using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Telemetry;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Maps driver-config transitions, one row per event; EventId is the key.
/// </summary>
internal sealed class DriverConfigurationEventConfiguration : IEntityTypeConfiguration<DriverConfigurationEvent>
{
    public void Configure(EntityTypeBuilder<DriverConfigurationEvent> b)
    {
        b.ToTable("DriverConfigurationEvent");
        b.HasKey(x => x.EventId);
    }
}

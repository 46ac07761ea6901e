using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Telemetry;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Maps the per-message-type counters of a usage event: one row per event, message code and direction.
/// </summary>
internal sealed class DriverMessageCounterConfiguration : IEntityTypeConfiguration<DriverMessageCounter>
{
    public void Configure(EntityTypeBuilder<DriverMessageCounter> b)
    {
        b.ToTable("DriverMessageCounter");
        b.HasKey(x => new { x.EventId, x.MessageCode, x.Direction });
    }
}

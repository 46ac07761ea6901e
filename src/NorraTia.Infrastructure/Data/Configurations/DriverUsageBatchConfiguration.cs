using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Telemetry;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Maps received telemetry batches; BatchId is the key.
/// </summary>
internal sealed class DriverUsageBatchConfiguration : IEntityTypeConfiguration<DriverUsageBatch>
{
    public void Configure(EntityTypeBuilder<DriverUsageBatch> b)
    {
        b.ToTable("DriverUsageBatch");
        b.HasKey(x => x.BatchId);
    }
}

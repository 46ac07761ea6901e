using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Telemetry;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Maps per-vendor report profiles; ProfileId is the key.
/// </summary>
internal sealed class VendorReportProfileConfiguration : IEntityTypeConfiguration<VendorReportProfile>
{
    public void Configure(EntityTypeBuilder<VendorReportProfile> b)
    {
        b.ToTable("VendorReportProfile");
        b.HasKey(x => x.ProfileId);
    }
}

/*
 * Maps telemetry Install rows to the Install table keyed by InstallId, with a fixed 32-byte public
 * key; unlike the other configurations it applies no base conventions and no soft-delete filter.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Telemetry;

namespace NorraTia.Infrastructure.Data.Configurations;

internal sealed class InstallConfiguration : IEntityTypeConfiguration<Install>
{
    public void Configure(EntityTypeBuilder<Install> b)
    {
        b.ToTable("Install");
        b.HasKey(x => x.InstallId);

        b.Property(x => x.InstallId).IsRequired();
        b.Property(x => x.TenantId).IsRequired();
        b.Property(x => x.PublicKey).HasColumnType("binary(32)").IsRequired();
        b.Property(x => x.PairingMethod).HasMaxLength(16).IsUnicode(false).IsRequired();
        b.Property(x => x.RegisteredAt).IsRequired();
        b.Property(x => x.LastSeenAt);

        // Not unique, so one tenant can own many installs.
        b.HasIndex(x => x.TenantId).HasDatabaseName("IX_Install_Tenant");
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

internal sealed class ClusterDirectoryEntryConfiguration : IEntityTypeConfiguration<ClusterDirectoryEntry>
{
    public void Configure(EntityTypeBuilder<ClusterDirectoryEntry> b)
    {
        b.ToTable("ClusterDirectoryEntries");
        b.HasKey(x => new { x.Kind, x.Name });
        b.Property(x => x.Kind).HasMaxLength(20).IsUnicode(false);
        b.Property(x => x.Name).HasMaxLength(200);
        b.Property(x => x.JobName).HasMaxLength(200);

        // Value and ExpiresAt are compared on every update, so a heartbeat or leadership take-over
        // fails when another instance changed the entry since it was read (compare-and-swap).
        b.Property(x => x.Value).IsRequired().IsConcurrencyToken();
        b.Property(x => x.ExpiresAt).IsConcurrencyToken();

        b.HasIndex(x => new { x.Kind, x.JobName, x.Timestamp });
    }
}

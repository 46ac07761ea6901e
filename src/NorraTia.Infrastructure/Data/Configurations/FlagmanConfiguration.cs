/*
 * Maps flagmen to the Flagmen table, each one tied to a layout by LayoutId, and filters
 * soft-deleted rows out of queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class FlagmanConfiguration : IEntityTypeConfiguration<Flagman>
{
    public void Configure(EntityTypeBuilder<Flagman> builder)
    {
        builder.ToTable("Flagmen");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Name).HasMaxLength(200).IsRequired();
        builder.Property(e => e.IsOn).HasDefaultValue(false);
        // MemoryType falls back to "Normal" when no value is sent.
        builder.Property(e => e.MemoryType).HasMaxLength(50).HasDefaultValue("Normal").IsRequired();
        builder.Property(e => e.CreatedBy).HasMaxLength(450);
        builder.Property(e => e.UpdatedBy).HasMaxLength(450);

        // Cascade means that deleting a layout row in the database also deletes every flagman that
        // points at it, soft-deleted ones included.
        builder.HasOne(e => e.Layout)
            .WithMany()
            .HasForeignKey(e => e.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(e => e.LayoutId).HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

/*
 * Maps kits and their items. A kit owns its items, and each item points at one rolling stock unit.
 * Tags are kept in one comma-joined column. For example, the list ["a", " b", ""] is written as
 * "a, b," and read back as ["a", "b"] because the read trims entries and drops empty ones. A null
 * list is written as an empty string, and a tag that contains a comma comes back as two tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class KitConfiguration : BaseEntityConfiguration<Kit>
{
    public override void Configure(EntityTypeBuilder<Kit> builder)
    {
        base.Configure(builder);
        builder.ToTable("Kits");

        builder.Property(k => k.Name).HasMaxLength(256).IsRequired();
        builder.Property(k => k.Category).HasMaxLength(128);
        builder.Property(k => k.Description).HasMaxLength(2048);
        builder.Property(k => k.Notes).HasMaxLength(4096);

        // Store Tags as a comma-joined string.
        builder.Property(k => k.Tags)
            .HasConversion(
                v => string.Join(',', v ?? new List<string>()),
                v => v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList())
            .HasColumnName("Tags")
            .HasMaxLength(1024);

        // Kit names must be unique within an organization.
        builder.HasIndex(k => new { k.OrganizationId, k.Name }).IsUnique();

        // Deleting a kit row cascades to all of its items.
        builder
            .HasMany(k => k.Items)
            .WithOne(i => i.Kit)
            .HasForeignKey(i => i.KitId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

public class KitItemConfiguration : BaseEntityConfiguration<KitItem>
{
    public override void Configure(EntityTypeBuilder<KitItem> builder)
    {
        base.Configure(builder);
        builder.ToTable("KitItems");

        // A rolling stock unit can be listed at most once in a given kit.
        builder.HasIndex(i => new { i.OrganizationId, i.KitId, i.RollingStockId }).IsUnique();

        builder.Property(i => i.Role).HasMaxLength(128);
        builder.Property(i => i.Notes).HasMaxLength(1024);

        // Restrict blocks deleting rolling stock that is still referenced by a kit item.
        // WithMany() leaves RollingStock without a navigation back to its items.
        builder.HasOne(i => i.RollingStock)
            .WithMany()
            .HasForeignKey(i => i.RollingStockId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

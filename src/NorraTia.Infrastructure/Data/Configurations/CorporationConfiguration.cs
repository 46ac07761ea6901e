/*
 * Maps Corporation onto dbo.Corporations, adding an optional parent corporation and an optional
 * owning Organization to the base setup. Both links use Restrict, so a parent or organization
 * cannot be deleted while rows still point at it. Unique indexes apply only to rows whose
 * DeletedAt is null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for the Corporation reference entity.
/// Parent self-FK uses Restrict so a delete fails when the row has
/// active children.
/// </summary>
public class CorporationConfiguration : BaseEntityConfiguration<Corporation>
{
    public override void Configure(EntityTypeBuilder<Corporation> builder)
    {
        base.Configure(builder);

        builder.ToTable("Corporations", schema: "dbo");

        builder.Property(e => e.Name).IsRequired().HasMaxLength(200);
        builder.Property(e => e.HeadquartersCountryCode).HasMaxLength(3);
        builder.Property(e => e.ExternalSourceCode).HasMaxLength(50);
        builder.Property(e => e.ExternalSourceId).HasMaxLength(100);

        builder.HasOne(e => e.Parent)
            .WithMany()
            .HasForeignKey(e => e.ParentId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // This relationship has no navigation property. Only the OrganizationId key and its
        // Restrict rule are mapped.
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // SQL Server treats NULLs as equal in a unique index, so two live corporations with the
        // same Name and a null OrganizationId conflict.
        builder.HasIndex(e => new { e.Name, e.OrganizationId }).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.ParentId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.OrganizationId).HasFilter("[DeletedAt] IS NULL");
    }
}

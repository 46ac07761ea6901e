/*
 * Maps Kernel to the Kernels table with a required organization and a name of up to 120
 * characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>EF configuration for <see cref="Kernel"/>.</summary>
public class KernelConfiguration : BaseEntityConfiguration<Kernel>
{
    public override void Configure(EntityTypeBuilder<Kernel> builder)
    {
        base.Configure(builder);

        builder.ToTable("Kernels");

        builder.Property(k => k.OrganizationId).IsRequired();

        builder.Property(k => k.Name)
            .IsRequired()
            .HasMaxLength(120);

        builder.HasIndex(k => k.OrganizationId)
            .HasDatabaseName("IX_Kernels_OrganizationId");
        // Names must be unique within an organization only among rows without DeletedAt, so a
        // deleted kernel's name can be reused by a new one.
        builder.HasIndex(k => new { k.OrganizationId, k.Name })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_Kernels_Org_Name");
    }
}

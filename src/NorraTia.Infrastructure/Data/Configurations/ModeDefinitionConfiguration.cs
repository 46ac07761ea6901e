using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Interfaces;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for ModeDefinition entity.
/// </summary>
public class ModeDefinitionConfiguration : BaseEntityConfiguration<ModeDefinition>
{
    /// <summary>
    /// Global modes have a null OrganizationId; private modes carry their organization's id.
    /// </summary>
    public override void Configure(EntityTypeBuilder<ModeDefinition> builder)
    {
        base.Configure(builder);

        builder.ToTable("ModeDefinitions", "dbo");

        // Multi-tenant: Nullable for Global modes, OrganizationId for Private Mode
        builder.Property(e => e.OrganizationId)
            .IsRequired(false); // Nullable for Global modes

        // Mode name - unique per organization (or globally if OrganizationId is null)
        builder.Property(e => e.ModeName)
            .IsRequired()
            .HasMaxLength(50);

        // Required only stops null; the year range is not checked here.
        builder.Property(e => e.IntroducedYear)
            .IsRequired();

        // Both unique indexes skip soft-deleted rows, so a deleted mode's PublicId or ModeName can
        // be reused. On SQL Server a unique index treats NULLs as equal, so two live global modes
        // cannot share a ModeName.
        builder.Property(e => e.Description)
            .HasMaxLength(500);

        // Multi-tenant: Foreign key to Organization (nullable for Global modes)
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(e => e.OrganizationId)
            .IsRequired(false) // Nullable for Global modes
            .OnDelete(DeleteBehavior.Restrict);

        // Performance: Index for globally unique PublicId
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Performance: Composite index for globally unique ModeName per OrganizationId
        builder.HasIndex(e => new { e.ModeName, e.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
    }
}

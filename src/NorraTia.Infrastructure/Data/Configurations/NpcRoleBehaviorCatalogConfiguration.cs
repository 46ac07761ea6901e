/*
 * Maps role behavior catalogs to dbo.NpcRoleBehaviorCatalogs after the shared base mapping.
 * Per-role settings are kept in required JSON text columns, and enums are stored as names. Only
 * one live entry may exist for each role code and era pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for <see cref="NpcRoleBehaviorCatalog"/>.
/// Table: NpcRoleBehaviorCatalogs.
/// </summary>
public class NpcRoleBehaviorCatalogConfiguration : BaseEntityConfiguration<NpcRoleBehaviorCatalog>
{
    public override void Configure(EntityTypeBuilder<NpcRoleBehaviorCatalog> builder)
    {
        base.Configure(builder);

        builder.ToTable("NpcRoleBehaviorCatalogs", "dbo");

        builder.Property(e => e.RoleCode)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(e => e.Era)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(e => e.DimensionWeightsJson).IsRequired();
        builder.Property(e => e.DecisionMenuOptionsJson).IsRequired();

        // decimal(5,4) keeps one integer digit and four fractional digits, so values run from
        // -9.9999 to 9.9999, such as 0.7500.
        builder.Property(e => e.RiskAversionBaseline)
            .IsRequired()
            .HasColumnType("decimal(5,4)");

        builder.Property(e => e.AuthorityLevel)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(e => e.Description).HasMaxLength(500);
        builder.Property(e => e.EvolutionCadenceJson).IsRequired();

        builder.Property(e => e.DefaultSkillLevel)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(e => e.BaselineSkillSetJson).IsRequired();

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // The uniqueness check ignores soft-deleted rows, so a role code and era pair can be
        // inserted again once its earlier entry is soft-deleted.
        builder.HasIndex(e => new { e.RoleCode, e.Era }).IsUnique().HasFilter("[DeletedAt] IS NULL");

        // Soft-deleted catalogs are hidden from queries unless IgnoreQueryFilters is used.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

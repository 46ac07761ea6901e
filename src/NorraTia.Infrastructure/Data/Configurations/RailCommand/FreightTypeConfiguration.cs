/*
 * Maps FreightType to the FreightTypes table, where a null OrganizationId marks a row shared by
 * every organization. Text columns are capped and DefaultProductionRole is stored in string form.
 * Filtered indexes apply the code and name uniqueness rules only to rows without DeletedAt.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF configuration for <see cref="FreightType"/>. The unique key on
/// <c>RspCode</c> is scoped by <c>(OrganizationId, RspCode)</c>; names are
/// unique among global rows (<c>OrganizationId IS NULL</c>) and within each
/// organization.
/// </summary>
public class FreightTypeConfiguration : BaseEntityConfiguration<FreightType>
{
    public override void Configure(EntityTypeBuilder<FreightType> builder)
    {
        base.Configure(builder);

        builder.ToTable("FreightTypes");

        builder.Property(f => f.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(f => f.NmraCode)
            .HasMaxLength(20);

        builder.Property(f => f.Description)
            .HasMaxLength(500);

        builder.Property(f => f.RspCode)
            .HasMaxLength(12);

        builder.Property(f => f.DefaultProductionRole)
            .HasConversion<string>()
            .HasMaxLength(20);

        // Rows with a null RspCode are not checked, so any number of types may have no code. SQL
        // Server treats the null OrganizationId of global rows as equal, so two global rows cannot
        // share a code.
        builder.HasIndex(f => new { f.OrganizationId, f.RspCode })
            .IsUnique()
            .HasFilter("[RspCode] IS NOT NULL AND [DeletedAt] IS NULL")
            .HasDatabaseName("UX_FreightTypes_RspCode");

        // The filter leaves global rows out of this lookup index.
        builder.HasIndex(f => f.OrganizationId)
            .HasFilter("[OrganizationId] IS NOT NULL")
            .HasDatabaseName("IX_FreightTypes_OrganizationId");

        // For example, a global "Coal" and an organization's own "Coal" fall under different
        // indexes and may coexist, while two global "Coal" rows collide here.
        builder.HasIndex(f => f.Name)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [OrganizationId] IS NULL")
            .HasDatabaseName("UX_FreightTypes_Global_Name");

        builder.HasIndex(f => new { f.OrganizationId, f.Name })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [OrganizationId] IS NOT NULL")
            .HasDatabaseName("UX_FreightTypes_Org_Name");
    }
}

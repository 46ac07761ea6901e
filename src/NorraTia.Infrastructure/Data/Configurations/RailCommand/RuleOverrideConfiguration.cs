/*
 * Maps rule overrides to the RuleOverrides table. Each row belongs to a session and points at a
 * system rule, with optional layout, division, subdivision, district, cell and element scope, an
 * override expression or disable flag, and an optional effective window. The indexes cover lookups
 * by that scope and by organization, session and element.
 */
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

public class RuleOverrideConfiguration : BaseEntityConfiguration<RuleOverride>
{
    public override void Configure(EntityTypeBuilder<RuleOverride> builder)
    {
        base.Configure(builder);

        builder.ToTable("RuleOverrides");

        builder.Property(o => o.OrganizationId).IsRequired();
        builder.Property(o => o.SystemRuleId).IsRequired();
        builder.Property(o => o.SessionId).IsRequired();
        // Scope and window columns set no IsRequired here, so their nullability comes from the
        // entity's property types.
        builder.Property(o => o.LayoutId);
        builder.Property(o => o.DivisionId);
        builder.Property(o => o.SubdivisionId);
        builder.Property(o => o.DistrictId);
        builder.Property(o => o.CellId);
        builder.Property(o => o.ElementInstanceId);
        builder.Property(o => o.ElementClass).HasMaxLength(32);
        builder.Property(o => o.OverrideExpression);
        builder.Property(o => o.IsDisabled).IsRequired().HasDefaultValue(false);
        builder.Property(o => o.EffectiveFrom);
        builder.Property(o => o.EffectiveTo);
        builder.Property(o => o.Description).HasMaxLength(500);

        // The NoAction delete rule means the database does not cascade a session delete into its
        // overrides.
        builder.HasOne(o => o.Session)
            .WithMany()
            .HasForeignKey(o => o.SessionId)
            .OnDelete(DeleteBehavior.NoAction);

        // Columns are in lookup order, rule then session then the widening scope levels, so
        // queries that filter on a leading prefix such as SystemRuleId and SessionId can use the
        // index. It is not unique and leaves out soft-deleted rows.
        builder.HasIndex(o => new
        {
            o.SystemRuleId,
            o.SessionId,
            o.LayoutId,
            o.DivisionId,
            o.SubdivisionId,
            o.DistrictId,
            o.CellId
        })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_RuleOverrides_Resolution");

        builder.HasIndex(o => o.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(o => o.SessionId)
            .HasFilter("[DeletedAt] IS NULL");

        // Rows with no ElementInstanceId are left out, so the index holds only live overrides that
        // target a single element.
        builder.HasIndex(o => o.ElementInstanceId)
            .HasFilter("[DeletedAt] IS NULL AND [ElementInstanceId] IS NOT NULL");
    }
}

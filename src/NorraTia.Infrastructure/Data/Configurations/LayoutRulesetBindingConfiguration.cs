/*
 * Maps LayoutRulesetBinding to dbo.LayoutRulesetBindings after the base configuration, linking a
 * layout to a system rulebook with an order value and an optional effective window. Indexes are
 * filtered to rows with null DeletedAt, and a global query filter hides rows with DeletedAt set
 * from normal queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class LayoutRulesetBindingConfiguration : BaseEntityConfiguration<LayoutRulesetBinding>
{
    public override void Configure(EntityTypeBuilder<LayoutRulesetBinding> builder)
    {
        base.Configure(builder);

        builder.ToTable("LayoutRulesetBindings", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.LayoutId).IsRequired();
        builder.Property(e => e.SystemRulebookId).IsRequired();

        builder.Property(e => e.Order)
            .IsRequired()
            .HasColumnName("Order"); // SQL reserved word requires explicit column name

        builder.Property(e => e.EffectiveFrom);
        builder.Property(e => e.EffectiveTo);

        builder.Property(e => e.Reason)
            .HasMaxLength(512);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // A rulebook can be bound to the same layout more than once only with different
        // EffectiveFrom values; rows with DeletedAt set don't count.
        builder.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.SystemRulebookId, e.EffectiveFrom })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.LayoutId, e.Order })
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.SystemRulebookId)
            .HasFilter("[DeletedAt] IS NULL");

        // NoAction keeps a rulebook from being deleted while any binding, even one with DeletedAt
        // set, points at it.
        builder.HasOne(e => e.SystemRulebook)
            .WithMany()
            .HasForeignKey(e => e.SystemRulebookId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

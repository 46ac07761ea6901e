/*
 * Maps InterchangeAgreement to dbo.InterchangeAgreements, where each side of an agreement is named
 * by an organization id, a layout id and a node id. Enum-typed settings are stored as text, and
 * lookups are indexed from both the originating and the receiving organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class InterchangeAgreementConfiguration : BaseEntityConfiguration<InterchangeAgreement>
{
    public override void Configure(EntityTypeBuilder<InterchangeAgreement> builder)
    {
        base.Configure(builder);

        builder.ToTable("InterchangeAgreements", "dbo");

        builder.Property(e => e.OriginatingOrganizationId).IsRequired();
        builder.Property(e => e.OriginatingLayoutId).IsRequired();
        builder.Property(e => e.OriginatingNodeId).IsRequired();
        builder.Property(e => e.ReceivingOrganizationId).IsRequired();
        builder.Property(e => e.ReceivingLayoutId).IsRequired();
        builder.Property(e => e.ReceivingNodeId).IsRequired();

        // HasConversion<string> writes enum member names of up to 20 characters, so renaming a
        // member leaves stored rows holding text that no longer converts back.
        builder.Property(e => e.ProtocolPreference).IsRequired()
            .HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.PerDiemPolicy).IsRequired()
            .HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.ServiceWindowJson);
        builder.Property(e => e.EstablishedAt).IsRequired();
        builder.Property(e => e.LastUsedAt);
        builder.Property(e => e.IsActive).IsRequired();

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // Only active rows with DeletedAt null count here, so a deactivated agreement between the
        // same six ids can sit beside a new active one.
        builder.HasIndex(e => new
            {
                e.OriginatingOrganizationId, e.OriginatingLayoutId, e.OriginatingNodeId,
                e.ReceivingOrganizationId, e.ReceivingLayoutId, e.ReceivingNodeId
            })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [IsActive] = 1")
            .HasDatabaseName("IX_InterchangeAgreements_BothSides");
        // Pairing each organization with IsActive lets a query for one side's active agreements
        // use these indexes.
        builder.HasIndex(e => new { e.OriginatingOrganizationId, e.IsActive }).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.ReceivingOrganizationId, e.IsActive }).HasFilter("[DeletedAt] IS NULL");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

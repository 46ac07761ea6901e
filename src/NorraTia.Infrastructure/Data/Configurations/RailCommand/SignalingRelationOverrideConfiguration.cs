/*
 * Maps signaling relation overrides to their own table with EF Core. The organization, layout and
 * source mast columns are marked required, the source and destination mast columns are linked to
 * LayoutSignalMast with deletes restricted, and lookup indexes are added.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core fluent configuration for <see cref="SignalingRelationOverride"/>.
/// Both mast FKs are <see cref="DeleteBehavior.Restrict"/>.
/// </summary>
public class SignalingRelationOverrideConfiguration : BaseEntityConfiguration<SignalingRelationOverride>
{
    public override void Configure(EntityTypeBuilder<SignalingRelationOverride> builder)
    {
        base.Configure(builder);

        builder.ToTable("SignalingRelationOverrides");

        builder.Property(o => o.OrganizationId).IsRequired();
        builder.Property(o => o.LayoutId).IsRequired();
        builder.Property(o => o.SourceMastId).IsRequired();

        // No navigation is declared on either side, so the mast link exists only as a foreign key.
        // Restrict means the database refuses to delete a mast while any override still references
        // it as source or destination.
        builder.HasOne<LayoutSignalMast>()
            .WithMany()
            .HasForeignKey(o => o.SourceMastId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<LayoutSignalMast>()
            .WithMany()
            .HasForeignKey(o => o.DestMastId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(o => o.OrganizationId)
            .HasDatabaseName("IX_SignalingRelationOverrides_OrganizationId");

        // The layout and source-mast indexes are filtered on DeletedAt IS NULL, which keeps
        // soft-deleted rows out of them, while the organization index covers every row.
        builder.HasIndex(o => o.LayoutId)
            .HasDatabaseName("IX_SignalingRelationOverrides_LayoutId")
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(o => o.SourceMastId)
            .HasDatabaseName("IX_SignalingRelationOverrides_SourceMastId")
            .HasFilter("[DeletedAt] IS NULL");
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core fluent configuration for <see cref="SignalingRelation"/>. The two
/// mast FKs (<see cref="SignalingRelation.SourceMastId"/> /
/// <see cref="SignalingRelation.DestMastId"/>) are configured as one-to-many
/// relationships from the physical mast's perspective — the inverse navigation
/// is intentionally empty, and deletes are restricted so deleting a mast does
/// not cascade-delete relations.
/// </summary>
public class SignalingRelationConfiguration : BaseEntityConfiguration<SignalingRelation>
{
    public override void Configure(EntityTypeBuilder<SignalingRelation> builder)
    {
        // The base call runs first so the shared entity mapping, including the DeletedAt column
        // the filters below refer to, is in place before this type adds its own rules.
        base.Configure(builder);

        builder.ToTable("SignalingRelations");

        builder.Property(r => r.OrganizationId).IsRequired();
        builder.Property(r => r.LayoutId).IsRequired();
        builder.Property(r => r.SourceMastId).IsRequired();
        builder.Property(r => r.GraphVersion).IsRequired();

        // Restrict means a mast that any relation still names cannot be deleted; the relation rows
        // have to be removed or repointed first.
        builder.HasOne<LayoutSignalMast>()
            .WithMany()
            .HasForeignKey(r => r.SourceMastId)
            .OnDelete(DeleteBehavior.Restrict);

        // DestMastId is not marked required here, so a relation may have no destination mast; rows
        // that do name one block that mast's deletion the same way.
        builder.HasOne<LayoutSignalMast>()
            .WithMany()
            .HasForeignKey(r => r.DestMastId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(r => r.OrganizationId)
            .HasDatabaseName("IX_SignalingRelations_OrganizationId");

        // The filter leaves soft-deleted rows out, so lookups by layout and graph version see only
        // live relations.
        builder.HasIndex(r => new { r.LayoutId, r.GraphVersion })
            .HasDatabaseName("IX_SignalingRelations_Layout_GraphVersion")
            .HasFilter("[DeletedAt] IS NULL");

        // The OrganizationId index above has no DeletedAt filter and covers deleted rows too,
        // while this one covers only live rows.
        builder.HasIndex(r => r.SourceMastId)
            .HasDatabaseName("IX_SignalingRelations_SourceMastId")
            .HasFilter("[DeletedAt] IS NULL");
    }
}

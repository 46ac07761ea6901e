using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for <see cref="WebbAuthoringSession"/>. Lives in the
/// <c>dbo</c> schema.
///
/// The session history indexes are descending in StartedAt so the most
/// recent sessions per rulebook, organization and user come first.
/// </summary>
public sealed class WebbAuthoringSessionConfiguration : BaseEntityConfiguration<WebbAuthoringSession>
{
    public override void Configure(EntityTypeBuilder<WebbAuthoringSession> builder)
    {
        base.Configure(builder);

        builder.ToTable("WebbAuthoringSessions", schema: "dbo");

        builder.Property(e => e.SystemRulebookId).IsRequired();
        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.UserId).IsRequired();
        builder.Property(e => e.StartedAt).IsRequired();
        // Four decimal places keep fractions of a cent, for example 0.0123, and total up to
        // 999999.9999.
        builder.Property(e => e.TotalCostUsd).HasPrecision(10, 4);
        builder.Property(e => e.LastEmittedJsonBlob);
        builder.Property(e => e.ExpiresAt).IsRequired();

        // Uniqueness covers only live rows, so a soft-deleted session's PublicId does not block a
        // new row with the same value.
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.SystemRulebookId, e.StartedAt }).IsDescending(false, true);
        builder.HasIndex(e => new { e.OrganizationId, e.StartedAt }).IsDescending(false, true);
        builder.HasIndex(e => new { e.UserId, e.StartedAt }).IsDescending(false, true);

        // No SystemRulebook navigation property on the entity, so the FK is
        // declared without one and set to NoAction — a rulebook's children
        // are soft-delete-archived rather than cascade-deleted.
        builder.HasOne<SystemRulebook>()
               .WithMany()
               .HasForeignKey(e => e.SystemRulebookId)
               .OnDelete(DeleteBehavior.NoAction);

        // NoAction: turns are not removed with their session, so a hard delete of a session fails
        // while turns remain.
        builder.HasMany(e => e.Turns)
               .WithOne(t => t.Session)
               .HasForeignKey(t => t.SessionId)
               .OnDelete(DeleteBehavior.NoAction);

        // Keeps soft-deleted session rows out of queries.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}

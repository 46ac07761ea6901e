/*
 * Maps the WebbAuthoringTurn entity onto the dbo.WebbAuthoringTurns table. Token counts and
 * duration are required, cost is a fixed-precision decimal, and the prompt, reply and JSON texts
 * carry no length limit.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for <see cref="WebbAuthoringTurn"/>. Lives in the
/// <c>dbo</c> schema like <see cref="WebbAuthoringSessionConfiguration"/>.
///
/// The relationship back to the session is declared in
/// <see cref="WebbAuthoringSessionConfiguration"/>.
/// </summary>
public sealed class WebbAuthoringTurnConfiguration : BaseEntityConfiguration<WebbAuthoringTurn>
{
    public override void Configure(EntityTypeBuilder<WebbAuthoringTurn> builder)
    {
        base.Configure(builder);

        builder.ToTable("WebbAuthoringTurns", schema: "dbo");

        builder.Property(e => e.SessionId).IsRequired();
        builder.Property(e => e.TurnNumber).IsRequired();
        // Stored as a non-Unicode column of at most 100 characters.
        builder.Property(e => e.PromptId).HasMaxLength(100).IsUnicode(false);
        builder.Property(e => e.PromptVersion);
        builder.Property(e => e.ModelUsed).IsRequired();
        builder.Property(e => e.InputTokens).IsRequired();
        builder.Property(e => e.OutputTokens).IsRequired();
        builder.Property(e => e.CacheReadTokens).IsRequired();
        builder.Property(e => e.CacheCreationTokens).IsRequired();
        // Precision 10, scale 4 holds up to 999999.9999 dollars with four decimal places.
        builder.Property(e => e.CostUsd).HasPrecision(10, 4);
        builder.Property(e => e.UserPromptText);
        builder.Property(e => e.AssistantMessageText);
        builder.Property(e => e.EmittedJsonBlob);
        builder.Property(e => e.ToolCallsJsonBlob);
        builder.Property(e => e.DurationMs).IsRequired();

        // The filter makes PublicId unique only among rows that are not soft-deleted.
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        // Not unique, so the database does not reject two turns with the same number in one
        // session.
        builder.HasIndex(e => new { e.SessionId, e.TurnNumber });
    }
}

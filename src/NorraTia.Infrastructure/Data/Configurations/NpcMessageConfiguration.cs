/*
 * Maps individual conversation messages to NpcSessionMessages, storing their text alongside
 * per-message model, token, cost, credit, latency and game-time data. The foreign key to the
 * conversation is set up from the conversation side, with cascade delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class NpcMessageConfiguration : BaseEntityConfiguration<NpcSessionMessage>
{
    public override void Configure(EntityTypeBuilder<NpcSessionMessage> builder)
    {
        base.Configure(builder);

        builder.ToTable("NpcSessionMessages");

        // Required fields
        builder.Property(m => m.NpcConversationId)
            .IsRequired();

        builder.Property(m => m.IsPlayerMessage)
            .IsRequired();

        builder.Property(m => m.Content)
            .IsRequired()
            .HasColumnType("nvarchar(max)");

        // GenAI metrics
        builder.Property(m => m.ModelUsed)
            .HasMaxLength(100);

        builder.Property(m => m.InputTokens)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(m => m.OutputTokens)
            .IsRequired()
            .HasDefaultValue(0);

        // Uses the same (18, 6) precision as the conversation's TotalEstimatedCostUsd, so summing
        // message costs into it needs no extra rounding.
        builder.Property(m => m.EstimatedCostUsd)
            .IsRequired()
            .HasDefaultValue(0m)
            .HasPrecision(18, 6);

        builder.Property(m => m.CreditsCharged)
            .IsRequired()
            .HasDefaultValue(0);

        // The value is required with a default of 0, so a row without a recorded timing reads as 0
        // ms rather than null.
        builder.Property(m => m.ResponseTimeMs)
            .IsRequired()
            .HasDefaultValue(0);

        // Game time
        builder.Property(m => m.GameTime)
            .IsRequired();

        // Sentiment and actions
        builder.Property(m => m.Sentiment)
            .HasMaxLength(50);

        // Free-length optional text, with no size cap.
        builder.Property(m => m.TriggeredActions)
            .HasColumnType("nvarchar(max)");

        // Indexes
        builder.HasIndex(m => m.NpcConversationId);
        builder.HasIndex(m => m.ModelUsed);
        // This index lets a conversation's messages be read in CreatedAt order straight from the
        // index.
        builder.HasIndex(m => new { m.NpcConversationId, m.CreatedAt });

        // Explicitly ignore computed properties (no database column)
        builder.Ignore(m => m.TotalTokens);
    }
}

/*
 * Maps NPC conversations to the NpcSessionConversations table. Each row holds running totals for
 * message count, tokens, credits and estimated cost, plus real and game start and end times. Its
 * messages sit in a separate table configured in NpcMessageConfiguration, linked by
 * NpcConversationId and deleted along with the conversation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class NpcConversationConfiguration : BaseEntityConfiguration<NpcSessionConversation>
{
    public override void Configure(EntityTypeBuilder<NpcSessionConversation> builder)
    {
        base.Configure(builder);

        builder.ToTable("NpcSessionConversations");

        // Required fields
        builder.Property(c => c.OrganizationId)
            .IsRequired();

        builder.Property(c => c.OpsSessionId)
            .IsRequired();

        // The persona key is required, and the Restrict rule below blocks deleting a persona that
        // conversations still point to.
        builder.Property(c => c.NpcPersonaId)
            .IsRequired();

        builder.Property(c => c.PlayerId);

        // Context
        builder.Property(c => c.Context)
            .HasColumnType("nvarchar(max)");

        builder.Property(c => c.StartedAt)
            .IsRequired();

        // EndedAt and GameTimeEnd are left optional, unlike their required start counterparts.
        builder.Property(c => c.EndedAt);

        builder.Property(c => c.IsActive)
            .IsRequired()
            .HasDefaultValue(true);

        // These counters default to 0 in the database. Nothing in this mapping derives them from
        // message rows, so code that adds messages must update them itself.
        builder.Property(c => c.MessageCount)
            .IsRequired()
            .HasDefaultValue(0);

        // GenAI metrics
        builder.Property(c => c.TotalInputTokens)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(c => c.TotalOutputTokens)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(c => c.TotalCreditsCharged)
            .IsRequired()
            .HasDefaultValue(0);

        // Cost keeps six decimal places with up to twelve digits before the point. For example,
        // 0.000375 USD is stored intact, where a two-decimal money column would round it to 0.00.
        builder.Property(c => c.TotalEstimatedCostUsd)
            .IsRequired()
            .HasDefaultValue(0m)
            .HasPrecision(18, 6);

        // Game time
        builder.Property(c => c.GameTimeStart)
            .IsRequired();

        builder.Property(c => c.GameTimeEnd);

        // Indexes
        builder.HasIndex(c => c.OrganizationId);
        builder.HasIndex(c => c.NpcPersonaId);
        builder.HasIndex(c => c.PlayerId);
        builder.HasIndex(c => c.IsActive);
        // This index serves lookups of a session's active conversations. Its leading OpsSessionId
        // column also covers queries by session alone.
        builder.HasIndex(c => new { c.OpsSessionId, c.IsActive });

        // Relationships
        builder.HasOne(c => c.NpcPersona)
            .WithMany()
            .HasForeignKey(c => c.NpcPersonaId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a conversation cascades to its NpcSessionMessages rows through their
        // NpcConversationId foreign key.
        builder.HasMany(c => c.Messages)
            .WithOne(m => m.Conversation)
            .HasForeignKey(m => m.NpcConversationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

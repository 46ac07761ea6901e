/*
 * Maps AI chat conversations to the AiChatConversations table and links each one to its messages,
 * which are deleted along with the conversation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class AiChatConversationConfiguration : IEntityTypeConfiguration<AiChatConversation>
{
    public void Configure(EntityTypeBuilder<AiChatConversation> builder)
    {
        builder.ToTable("AiChatConversations");
        
        builder.HasKey(x => x.Id);
        
        builder.Property(x => x.Title)
            .HasMaxLength(200);
            
        builder.Property(x => x.Status)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("Active");
            
        builder.Property(x => x.EstimatedCostUsd)
            .HasPrecision(10, 4);
            
        // No query filter is set here, so soft-deleted conversations still appear in queries even
        // though these indexes skip them.
        builder.HasIndex(x => x.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");
            
        builder.HasIndex(x => x.UserId)
            .HasFilter("[DeletedAt] IS NULL");
            
        builder.HasMany(x => x.Messages)
            .WithOne(x => x.Conversation)
            .HasForeignKey(x => x.ConversationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/*
 * Maps AI chat messages to the AiChatMessages table; their link to a conversation, including the
 * cascade delete, is set up from the conversation side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class AiChatMessageConfiguration : IEntityTypeConfiguration<AiChatMessage>
{
    public void Configure(EntityTypeBuilder<AiChatMessage> builder)
    {
        builder.ToTable("AiChatMessages");
        
        builder.HasKey(x => x.Id);
        
        builder.Property(x => x.Role)
            .IsRequired()
            .HasMaxLength(50);
            
        // Content has no length limit, so on SQL Server the column becomes nvarchar(max).
        builder.Property(x => x.Content)
            .IsRequired();
            
        builder.HasIndex(x => x.ConversationId);
    }
}

/*
 * Maps chat messages to the ChatLogs table, setting required columns, text length limits and score
 * precision, and indexes the organization, sender and send time separately so lookups by any one
 * of them can use an index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Moderation;

namespace NorraTia.Infrastructure.Data.Configurations.Moderation;

public class ChatLogConfiguration : BaseEntityConfiguration<ChatLog>
{
    public override void Configure(EntityTypeBuilder<ChatLog> builder)
    {
        base.Configure(builder);

        builder.ToTable("ChatLogs");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.SenderId).IsRequired();
        builder.Property(e => e.ChannelType).IsRequired().HasMaxLength(100);
        // Message text and the original, filtered and filtered-word columns are nvarchar(max), so
        // no length cap applies to them.
        builder.Property(e => e.MessageContent).IsRequired().HasColumnType("nvarchar(max)");
        builder.Property(e => e.ModerationStatus).HasMaxLength(40);
        builder.Property(e => e.AutoModeratedReason).HasMaxLength(400);
        builder.Property(e => e.ToxicityScore).HasPrecision(5, 2);
        builder.Property(e => e.SpamScore).HasPrecision(5, 2);
        builder.Property(e => e.OriginalContent).HasColumnType("nvarchar(max)");
        builder.Property(e => e.FilteredContent).HasColumnType("nvarchar(max)");
        builder.Property(e => e.FilteredWords).HasColumnType("nvarchar(max)");
        builder.Property(e => e.DeletionReason).HasMaxLength(1000);

        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.SenderId);
        // Unlike the Npc tables, none of these indexes is filtered on DeletedAt.
        builder.HasIndex(e => e.SentAt);
    }
}

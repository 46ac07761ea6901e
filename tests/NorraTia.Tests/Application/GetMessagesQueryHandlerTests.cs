/*
 * Checks that GetMessagesQueryHandler, run on a fresh in-memory TenantDbContext set to one
 * organization, gives a participant the conversation's messages with each sender's user name,
 * leaves out a message its sender deleted, and throws UnauthorizedAccessException for a user
 * outside the conversation.
 */
using NorraTia.Application.Queries.Social;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Reading a private conversation through GetMessagesQueryHandler on the device-side TenantDbContext
/// (EF InMemory).
/// </summary>
public class GetMessagesQueryHandlerTests
{
    [Fact]
    public async Task A_participant_reads_the_messages_not_deleted_by_their_sender_and_a_non_participant_is_refused()
    {
        var organization = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(organization);
        // eve gets no user row and no place in the conversation, so she is the non-participant.
        var (ann, bob, eve) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        context.Users.AddRange(new ApplicationUser { Id = ann, UserName = "ann@example.org" }, new ApplicationUser { Id = bob, UserName = "bob@example.org" });
        var conversation = MessageConversation.CreateDirect(ann, bob, organization);
        context.MessageConversations.Add(conversation);
        var withdrawn = PrivateMessage.Create(conversation.Id, bob, "Wrong siding, ignore", organization);
        // The withdrawn message is still saved, and bob is its sender, so only the sender-deleted
        // mark should keep it out of bob's own read.
        withdrawn.DeleteBySender();
        context.PrivateMessages.AddRange(PrivateMessage.Create(conversation.Id, ann, "Ballast train waits at Alder", organization), withdrawn);
        await context.SaveChangesAsync();
        var handler = new GetMessagesQueryHandler(context);

        var read = await handler.HandleAsync(new GetMessagesQuery { ConversationId = conversation.Id, UserId = bob });

        // Assert.Single runs before read[0] in the tuple, so a list of any other length fails
        // there first.
        Assert.Equal(("ann@example.org", "Ballast train waits at Alder"), (Assert.Single(read).SenderName, read[0].Content));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => handler.HandleAsync(new GetMessagesQuery { ConversationId = conversation.Id, UserId = eve }));
    }
}

/*
 * Checks that NpcAgentService sends the earlier turns of a conversation, in time order, before the
 * new player message in its Grok request. A recording handler keeps the outgoing request body and
 * answers with a fixed chat completion. The test parses that body's messages array, drops system
 * entries and compares the rest as "role: content" strings.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Npc;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A player's chat with an NPC, sent to the Grok chat API through a recording HTTP handler.
/// </summary>
public class NpcAgentServiceTests
{
    /// <summary>
    /// Stands in for the HTTP endpoint. It keeps the last request body in Body so the test can
    /// inspect it after the call, and it always returns one choice with fixed message content,
    /// which gives SendMessageAsync a reply to parse.
    /// </summary>
    private sealed class Grok : HttpMessageHandler
    {
        public string? Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The null-forgiving Content means a request sent without a body would throw a
            // NullReferenceException here rather than be recorded.
            Body = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"choices":[{"message":{"content":"Track 4, behind the caboose."}}]}""", Encoding.UTF8, "application/json")
            };
        }
    }

    [Fact]
    public async Task A_follow_up_message_is_sent_after_the_earlier_turns_of_the_conversation()
    {
        var grok = new Grok();
        // Only Grok:ApiKey is configured, and the handler never looks at the key's value.
        var service = new NpcAgentService(new HttpClient(grok),
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Grok:ApiKey"] = "key" }).Build(),
            NullLogger<NpcAgentService>.Instance);
        var yardmaster = NpcPersona.Create(Guid.NewGuid(), "Ernest Walsh", NpcRole.Yardmaster,
            NpcModelTier.Fast, NpcSkillLevel.Senior, TrafficLevel.Normal, RailroadEra.Modern);
        var conversation = NpcSessionConversation.Create(yardmaster.OrganizationId, Guid.NewGuid(), yardmaster.Id, null, DateTime.UtcNow);
        var asked = NpcSessionMessage.CreatePlayerMessage(conversation.Id, "Where is GATX 20417?", DateTime.UtcNow);
        var answered = NpcSessionMessage.CreateNpcResponse(conversation.Id, "On track 4.", DateTime.UtcNow, "grok-3-mini", 10, 5, 0m, 5, 100);
        // The answer is stamped one second after the question but is added to Messages first. The
        // expected order in the assertion therefore holds only if the service orders turns by
        // CreatedAt, not by their position in the list.
        answered.CreatedAt = asked.CreatedAt.AddSeconds(1);
        conversation.Messages.Add(answered);
        conversation.Messages.Add(asked);

        var result = await service.SendMessageAsync(yardmaster, conversation, "Which end of it?", new NpcContext());

        Assert.True(result.Success, result.ErrorMessage);
        // Filtering out system-role entries leaves only the conversation, here user, assistant,
        // then the new user text.
        var turns = JsonDocument.Parse(grok.Body!).RootElement.GetProperty("messages").EnumerateArray()
            .Where(m => m.GetProperty("role").GetString() != "system")
            .Select(m => $"{m.GetProperty("role").GetString()}: {m.GetProperty("content").GetString()}");
        Assert.Equal(["user: Where is GATX 20417?", "assistant: On track 4.", "user: Which end of it?"], turns);
    }
}

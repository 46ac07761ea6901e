/*
 * Sends commands and queries end to end through the desktop composition's IDispatcher. Each test
 * builds one service provider, writes seed rows in a single scope through Seed, and sends each
 * command or query in a scope of its own through Send, so every dispatch gets a fresh
 * TenantDbContext and reads only saved data. The tests cover forum threads and replies, group
 * messaging with read and leave state, signal heads, rule bundle import by preview and apply, chat
 * history and private wire threads, classification, security and template lookups, and DPP
 * campaign and social post lists. Identities come from the local operator's fixed organization and
 * user.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.AssetTemplates;
using NorraTia.Application.Commands.Forums;
using NorraTia.Application.Commands.LayoutSignalHeads;
using NorraTia.Application.Commands.Rules;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.Application.Messaging.Queries;
using NorraTia.Application.Queries.AssetTemplates;
using NorraTia.Application.Queries.Chat;
using NorraTia.Application.Queries.Dpp.Campaign;
using NorraTia.Application.Queries.Dpp.SocialPost;
using NorraTia.Application.Queries.Forums;
using NorraTia.Application.Queries.PrivateWire;
using NorraTia.Application.Queries.RollingStock;
using NorraTia.Application.Queries.Security;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Commands and queries that had no handler, sent through the desktop composition's IDispatcher on
/// the device-side TenantDbContext (EF InMemory, operator tenant and user).
/// </summary>
public class MissingHandlersTests
{
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;
    /// <summary>
    /// Me is the current user in the desktop composition; queries with no user field, such as
    /// GetUnreadCountQuery, are expected to answer for this id.
    /// </summary>
    private static readonly Guid Me = LocalOperatorCurrentUserService.LocalUserId;

    /// <summary>
    /// Each test disposes its provider with using, which also releases every scope it handed out.
    /// </summary>
    private static ServiceProvider Provider()
    {
        var services = InMemoryTenantContexts.Desktop();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Seed opens one scope, lets the caller add entities and saves them; once the scope is
    /// disposed, later scopes must read the rows from the store.
    /// </summary>
    private static async Task Seed(ServiceProvider provider, Action<TenantDbContext> add)
    {
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
        add(context);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Send gives each dispatch its own scope, so one handler's tracked entities never leak into
    /// the next handler or into an assertion.
    /// </summary>
    private static async Task<T> Send<T>(ServiceProvider provider, Func<IDispatcher, Task<T>> send)
    {
        using var scope = provider.CreateScope();
        return await send(scope.ServiceProvider.GetRequiredService<IDispatcher>());
    }

    [Fact]
    public async Task A_forum_thread_reads_back_with_its_replies()
    {
        using var provider = Provider();
        // ForumCategory is created through its non-public constructor; only OrganizationId is set,
        // and the category's Id is passed on to the thread command.
        var category = (ForumCategory)Activator.CreateInstance(typeof(ForumCategory), nonPublic: true)!;
        category.OrganizationId = Org;
        await Seed(provider, c => c.ForumCategories.Add(category));

        var thread = await Send(provider, d => d.SendAsync(new CreateForumThreadCommand
            { OrganizationId = Org, CategoryId = category.Id, AuthorId = Me, Title = "Car forwarding at Alder", Content = "Who clears the yard?" }));
        // The reply targets the ThreadId returned by the create command rather than an id known in
        // advance.
        var reply = await Send(provider, d => d.SendAsync(new CreateForumReplyCommand { ThreadId = thread.ThreadId, AuthorId = Me, Content = "The night yardmaster." }));
        var detail = await Send(provider, d => d.QueryAsync(new GetForumThreadDetailQuery { ThreadId = thread.ThreadId, ViewerId = Me }));

        Assert.True(detail.Success, detail.ErrorMessage);
        // One reply was sent, so ReplyCount must be 1.
        Assert.Equal(("Car forwarding at Alder", 1), (detail.Thread!.Title, detail.Thread.ReplyCount));
        Assert.Equal((reply.ReplyId, "The night yardmaster."), (Assert.Single(detail.Replies).Id, detail.Replies[0].Content));
        // No like was sent, so the viewer must not show as having liked the thread.
        Assert.False(detail.UserHasLiked);
    }

    [Fact]
    public async Task Messaging_lists_counts_searches_reads_and_removes()
    {
        using var provider = Provider();
        // These two other users join the group alongside the current user.
        var (ann, bob) = (Guid.NewGuid(), Guid.NewGuid());
        await Seed(provider, c => c.Users.AddRange(
            new ApplicationUser { Id = Me, UserName = "me@example.org", DisplayName = "Me" },
            new ApplicationUser { Id = ann, UserName = "ann@example.org", DisplayName = "Ann" },
            new ApplicationUser { Id = bob, UserName = "bob@example.org", DisplayName = "Bob" }));
        // The group is created by the current user with two other participants, and the test later
        // expects 3 participants, so the creator is added as well.
        var group = await Send(provider, d => d.SendAsync(new CreateGroupConversationCommand { Title = "Crew", ParticipantIds = [ann, bob] }));
        Guid messageId;
        // The message is sent through IMessagingService as the second user rather than through the
        // dispatcher, so it counts as unread for the current user.
        using (var scope = provider.CreateScope())
            messageId = (await scope.ServiceProvider.GetRequiredService<IMessagingService>()
                .SendMessageAsync(group.ConversationId, ann, "Ballast train waits at Alder")).Id;

        var unread = await Send(provider, d => d.QueryAsync(new GetUnreadCountQuery()));
        Assert.Equal(1, unread.TotalUnread);
        Assert.Equal(1, unread.UnreadByConversation[group.ConversationId]);
        var conversation = Assert.Single(await Send(provider, d => d.QueryAsync(new GetUserConversationsQuery())));
        Assert.Equal(("Crew", 1, "Ann", 3), (conversation.Title, conversation.UnreadCount, conversation.LastMessageSenderName, conversation.Participants.Count));
        var found = await Send(provider, d => d.QueryAsync(new SearchMessagesQuery { SearchTerm = "ballast" }));
        Assert.Equal(messageId, Assert.Single(found.Items).Id);
        var page = await Send(provider, d => d.QueryAsync(new GetConversationMessagesQuery { ConversationId = group.ConversationId }));
        // Only one message was sent explicitly, yet TotalCount is 2, so creating the group adds a
        // message of its own; the page is expected to list the sent message first.
        Assert.Equal((2, messageId), (page.TotalCount, page.Items[0].Id));

        // The message is marked read, then the conversation, and then the third member is removed,
        // each in its own scope.
        Assert.True((await Send(provider, d => d.SendAsync(new MarkMessageAsReadCommand { MessageId = messageId }))).Success);
        Assert.True((await Send(provider, d => d.SendAsync(new MarkConversationAsReadCommand { ConversationId = group.ConversationId }))).Success);
        Assert.True((await Send(provider, d => d.SendAsync(new RemoveParticipantCommand { ConversationId = group.ConversationId, UserId = bob }))).Success);

        // After both read commands the unread total must fall from 1 to 0.
        Assert.Equal(0, (await Send(provider, d => d.QueryAsync(new GetUnreadCountQuery()))).TotalUnread);
        using var check = provider.CreateScope();
        var context = check.ServiceProvider.GetRequiredService<TenantDbContext>();
        Assert.True((await context.PrivateMessages.SingleAsync(m => m.Id == messageId)).IsRead);
        // Removing a participant is expected to set HasLeft on the participant row rather than
        // delete it.
        Assert.True((await context.ConversationParticipants.SingleAsync(p => p.UserId == bob)).HasLeft);
    }

    [Fact]
    public async Task A_signal_head_is_created_set_and_deleted()
    {
        using var provider = Provider();
        // A layout is seeded first because the signal head command references it by LayoutId.
        var layout = Layout.Create(Org, "Cascade Sub", "HO", LayoutStatus.Planning);
        await Seed(provider, c => c.Layouts.Add(layout));

        var created = await Send(provider, d => d.SendAsync(new CreateLayoutSignalHeadCommand { LayoutId = layout.Id, SystemName = "CT4", GreenAddress = "12" }));
        Assert.True(created.Success, created.ErrorMessage);
        var set = await Send(provider, d => d.SendAsync(new SetSignalAspectCommand { SignalHeadId = created.Id, Aspect = "Green" }));
        // A new head starts Dark, so the first change reports Dark as the previous aspect and
        // Green as the new one.
        Assert.Equal((true, "Dark", "Green"), (set.Success, set.PreviousAspect, set.NewAspect));
        Assert.True((await Send(provider, d => d.SendAsync(new DeleteLayoutSignalHeadCommand { Id = created.Id }))).Success);

        // After the delete, setting an aspect must fail with the not-found message, which proves
        // the head is gone.
        var gone = await Send(provider, d => d.SendAsync(new SetSignalAspectCommand { SignalHeadId = created.Id, Aspect = "Red" }));
        Assert.Equal("Signal head not found", gone.ErrorMessage);
    }

    [Fact]
    public async Task An_uploaded_rule_bundle_is_previewed_then_applied_by_decision()
    {
        using var provider = Provider();
        // The rulebook starts with two current rules, 6.1 and 6.2.
        var rulebook = SystemRulebook.Create(Org, "Division rules", "1st", "Division timetable 1", RailroadEra.Modern, "US", new DateOnly(2020, 1, 1));
        await Seed(provider, c =>
        {
            c.SystemRulebooks.Add(rulebook);
            c.SystemRules.Add(SystemRule.Create(Org, rulebook.Id, "6.1", "Flag protection", "OnMove", "Warn", "block.occupied"));
            c.SystemRules.Add(SystemRule.Create(Org, rulebook.Id, "6.2", "Yard limits", "OnMove", "Warn", "block.occupied"));
        });
        // The bundle renames 6.2, adds 6.3 and leaves out 6.1, which gives the three diff entries
        // the upload reports with no issues.
        const string bundle = """
            {"rulebook":{"citation":"Division timetable 2"},"rules":[
              {"ruleNumber":"6.2","name":"Yard limits, restricted speed","triggerType":"OnMove","actionType":"Warn","conditionExpressionText":"block.occupied"},
              {"ruleNumber":"6.3","name":"Shove moves","triggerType":"OnMove","actionType":"Warn","conditionExpressionText":"block.occupied"}]}
            """;

        var upload = await Send(provider, d => d.SendAsync(new UploadRuleImportCommand(rulebook.Id, Org, "admin", bundle, default, null)));
        Assert.True(upload.IsSuccess, upload.Error);
        Assert.Equal((0, 3), (upload.Value!.IssuesCount, upload.Value.DiffEntriesCount));

        // Accepting 6.1 retires it, accepting 6.2 applies its rename, and rejecting 6.3 skips it,
        // giving 0 added, 1 semantic, 1 retired and 1 skipped.
        var decisions = new Dictionary<string, PerRuleDecision> { ["6.1"] = new(true), ["6.2"] = new(true), ["6.3"] = new(false) };
        var applied = await Send(provider, d => d.SendAsync(new ApplyRuleImportPreviewCommand(upload.Value.PreviewId, "admin", decisions)));
        Assert.True(applied.IsSuccess, applied.Error);
        Assert.Equal((0, 1, 1, 1), (applied.Value!.CountAdded, applied.Value.CountSemantic, applied.Value.CountRetired, applied.Value.CountSkipped));

        using var check = provider.CreateScope();
        var context = check.ServiceProvider.GetRequiredService<TenantDbContext>();
        // Rules with no EffectiveTo are the current ones; the only one left must be 6.2 under its
        // new name.
        var current = Assert.Single(await context.SystemRules.Where(r => r.EffectiveTo == null).ToListAsync());
        Assert.Equal(("6.2", "Yard limits, restricted speed"), (current.RuleNumber, current.Name));
        Assert.Equal(applied.Value.AuditId, (await context.RuleImportAudits.SingleAsync()).Id);
        // A preview that has been applied once must be refused a second time.
        Assert.False((await Send(provider, d => d.SendAsync(new ApplyRuleImportPreviewCommand(upload.Value.PreviewId, "admin", decisions)))).IsSuccess);
    }

    [Fact]
    public async Task Chat_history_and_private_wire_threads_page_newest_first()
    {
        using var provider = Provider();
        var ann = Guid.NewGuid();
        var chat = new[] { "Crew call at 7", "Yard is full", "Local 12 is late" }.Select(t => ChatMessage.Create(Org, ann, t)).ToList();
        await Seed(provider, c =>
        {
            c.Users.Add(new ApplicationUser { Id = ann, UserName = "ann@example.org", DisplayName = "Ann" });
            c.ChatMessages.AddRange(chat);
            // CreatedAt is set to i − 10 minutes, so the three messages are 10, 9 and 8 minutes
            // old, and the one listed last is the newest.
            for (var i = 0; i < chat.Count; i++)
                c.Entry(chat[i]).Property(m => m.CreatedAt).CurrentValue = DateTime.UtcNow.AddMinutes(i - 10);
            c.PrivateWires.Add(PrivateWire.Create(ann, Me, "Can you run the local?"));
            c.PrivateWires.Add(PrivateWire.Create(ann, Me, "Doors at 7"));
        });

        // A page size of 2 must return the two newest messages, newest first.
        var history = await Send(provider, d => d.QueryAsync(new GetChatHistoryQuery { OrganizationId = Org, PageSize = 2 }));
        Assert.Equal(["Local 12 is late", "Yard is full"], history.Select(m => m.Message));
        // Paging before the second item of the first page leaves only the oldest message.
        var older = await Send(provider, d => d.QueryAsync(new GetChatHistoryQuery { OrganizationId = Org, BeforeMessageId = history[1].Id }));
        Assert.Equal("Crew call at 7", Assert.Single(older).Message);

        // Both wires go from the other user to the current user, so they form one thread with 2
        // unread wires, and the last wire is not the current user's own.
        var thread = Assert.Single(await Send(provider, d => d.QueryAsync(new GetPrivateWireThreadsQuery { UserId = Me })));
        Assert.Equal((ann, "Ann", 2, false), (thread.OtherUserId, thread.OtherUserDisplayName, thread.UnreadCount, thread.LastWireIsOwn));
    }

    [Fact]
    public async Task Settings_classification_and_template_lookups_read_what_is_stored()
    {
        using var provider = Provider();
        var ann = Guid.NewGuid();
        var hopper = RollingStockCategory.Create("hopper", "Coal Hopper");
        await Seed(provider, c =>
        {
            c.RollingStockCategories.Add(hopper);
            c.Users.Add(new ApplicationUser { Id = ann, UserName = "ann@example.org" });
            c.SecuritySettings.Add(SecuritySettings.Create(Org, passwordMinLength: 12, maxLoginAttempts: 4));
        });
        // Subtypes are saved in a second seed, after the category row already exists.
        await Seed(provider, c =>
        {
            var retired = RollingStockSubType.Create(hopper.Id, "ballast hopper", "Ballast hopper");
            retired.Deactivate();
            // The deactivated subtype is stored next to the active one so the lookup has something
            // to leave out.
            c.RollingStockSubTypes.AddRange(RollingStockSubType.Create(hopper.Id, "open hopper", "Open hopper", aarCode: "HT"), retired);
        });
        // There are three templates: a private one for the current user, plus a shared one and a
        // private one for the other user.
        foreach (var (user, name, shared) in new[] { (Me, "My boxcar", false), (ann, "Club caboose", true), (ann, "Ann's draft", false) })
            Assert.True((await Send(provider, d => d.SendAsync(new CreateAssetTemplateCommand
                { OrganizationId = Org, UserId = user, Name = name, TemplateData = "{}", IsShared = shared }))).Success);

        var options = await Send(provider, d => d.QueryAsync(new GetRollingStockClassificationOptionsQuery()));
        var category = Assert.Single(options.Categories);
        // Codes are expected upper-cased with spaces turned into underscores, so "hopper" becomes
        // HOPPER and "open hopper" becomes OPEN_HOPPER, and the deactivated subtype is left out.
        Assert.Equal(("HOPPER", "OPEN_HOPPER", "HT"), (category.Code, Assert.Single(category.SubTypes).Code, category.SubTypes[0].AarCode));
        var security = await Send(provider, d => d.QueryAsync(new GetSecuritySettingsQuery()));
        // The maxLoginAttempts value that was stored must come back as MaxFailedLoginAttempts.
        Assert.Equal((Org, 12, 4), (security.OrganizationId, security.PasswordMinLength, security.MaxFailedLoginAttempts));
        var templates = await Send(provider, d => d.QueryAsync(new GetUserTemplatesQuery { OrganizationId = Org, UserId = Me }));
        // The current user sees their own template and the other user's shared one, but not that
        // user's private one, ordered by name. CreatedByName is the creator's UserName, or empty
        // for the current user, who has no user row here.
        Assert.Equal([("Club caboose", false, "ann@example.org"), ("My boxcar", true, "")], templates.Select(t => (t.Name, t.IsOwner, t.CreatedByName)));
    }

    [Fact]
    public async Task Dpp_campaign_and_social_post_lists_filter_and_page()
    {
        using var provider = Provider();
        var spring = DppCampaign.Create(Org, "Spring open house", DppCampaignObjective.Awareness);
        // The expected click-through rate of 2.5 equals 25 / 1000 × 100, taken from the first two
        // figures.
        spring.UpdateAggregatedMetrics(1000, 25, 40m, 2);
        var fall = DppCampaign.Create(Org, "Fall swap meet", DppCampaignObjective.Traffic, DppCampaignType.Organic);
        var calendar = DppContentCalendar.Create(Org, "Open house week", DateTime.UtcNow.AddDays(7));
        var teaser = DppSocialPost.Create(Org, "Open house teaser", "Doors at 10", DppPostType.Text);
        var other = DppSocialPost.Create(Org, "Layout tour", "Video", DppPostType.Text);
        await Seed(provider, c =>
        {
            c.DppCampaigns.AddRange(spring, fall);
            // The spring campaign reaches the teaser post only through the content calendar, whose
            // links are set before the rows are added.
            calendar.LinkToCampaign(spring.Id);
            c.DppContentCalendars.Add(calendar);
            teaser.LinkToCalendar(calendar.Id);
            c.DppSocialPosts.AddRange(teaser, other);
            c.DppSocialPostPlatforms.Add(DppSocialPostPlatform.Create(teaser.Id, Guid.NewGuid(), DppPlatform.Meta));
        });

        // The search "OPEN" must match "Spring open house" regardless of case and must not match
        // the fall campaign, so one page of size 1 is enough.
        var campaigns = await Send(provider, d => d.QueryAsync(new ListDppCampaignsQuery { OrganizationId = Org, SearchTerm = "OPEN", PageSize = 1 }));
        var item = Assert.Single(campaigns.Campaigns);
        Assert.Equal(("Spring open house", 2.5m, 1), (item.Name, item.ClickThroughRate, campaigns.TotalPages));
        // The campaign filter follows the post → calendar → campaign link, and the platform filter
        // keeps only posts that have a Meta platform row.
        var posts = await Send(provider, d => d.QueryAsync(new ListDppSocialPostsQuery { OrganizationId = Org, CampaignId = spring.Id, Platform = DppPlatform.Meta }));
        Assert.Equal(("Open house teaser", "Meta"), (Assert.Single(posts.Posts).Title, Assert.Single(posts.Posts[0].Platforms)));
    }
}

/*
 * Runs ChatModerationService's local checks on three messages from one sender, using an EF
 * InMemory context, the local operator as current user, and a content-safety client built from
 * empty configuration. It checks that plain talk passes, that a phone number is filtered as
 * personal information without blocking, and that a phrase repeated four times is blocked as spam.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.Moderation;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Chat moderation's local checks (no content-safety service configured): personal details are
/// filtered, repetitive messages are blocked as spam, ordinary talk passes.
/// </summary>
public class ChatModerationServiceTests
{
    [Fact]
    public async Task AnalyzeMessageAsync_filters_personal_details_and_blocks_spam()
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        var safety = new AzureContentSafetyService(new ConfigurationBuilder().Build(), NullLogger<AzureContentSafetyService>.Instance);
        var service = new ChatModerationService(context, new LocalOperatorCurrentUserService(), safety, NullLogger<ChatModerationService>.Instance);
        var sender = Guid.NewGuid();

        // Each result carries its own categories, so the personal-details result lists only
        // PersonalInfo and the spam result lists only Spam.
        var ordinary = await service.AnalyzeMessageAsync("BN 131 is ready to depart Everett", sender, "Line");
        var personal = await service.AnalyzeMessageAsync("call me at 425-555-0199 after the session", sender, "Line");
        var spam = await service.AnalyzeMessageAsync("free cars free cars free cars free cars", sender, "Line");

        Assert.False(ordinary.ShouldBlock || ordinary.ShouldFilter);
        Assert.Empty(ordinary.ViolationCategories);
        Assert.True(personal.HasPersonalInfo && personal.ShouldFilter && !personal.ShouldBlock);
        Assert.Equal(new[] { "PersonalInfo" }, personal.ViolationCategories);
        Assert.True(spam.ShouldBlock);
        Assert.Equal("Message detected as spam", spam.BlockReason);
        Assert.Equal(new[] { "Spam" }, spam.ViolationCategories);
    }
}

/*
 * Builds EmailTemplateService over a fresh in-memory TenantDbContext, a memory cache, the
 * TemplateRenderer and the local operator user. It stores one well-formed template and attempts
 * one malformed template. It then renders the stored one with values that need HTML encoding and
 * checks the output, the error and the row count.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Email templates are stored after a syntax check and rendered with the caller's values
/// (Handlebars; TenantDbContext on EF InMemory).
/// </summary>
public class EmailTemplateServiceTests
{
    [Fact]
    public async Task A_stored_template_renders_its_values_html_encoded_and_a_broken_one_is_refused()
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        using var cache = new MemoryCache(new MemoryCacheOptions());
        var service = new EmailTemplateService(context, new TemplateRenderer(), cache, new LocalOperatorCurrentUserService(),
            NullLogger<EmailTemplateService>.Instance);

        await service.CreateAsync("password-reset", "Password reset", "account", "Reset your password",
            "<p>Hi {{UserName}},</p>{{#if ResetUrl}}<a href=\"{{ResetUrl}}\">Reset</a>{{/if}}", new[] { "UserName", "ResetUrl" });
        // The welcome body opens {{#if UserName}} with no closing {{/if}}. Creation throws instead
        // of storing it, which is why the final check finds a single template row.
        var broken = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateAsync("welcome", "Welcome", "account",
            "Welcome", "<p>{{#if UserName}}Hi {{UserName}}</p>", new[] { "UserName" }));
        var html = await service.RenderTemplateAsync("password-reset",
            new Dictionary<string, object?> { ["UserName"] = "Ann <Conductor>", ["ResetUrl"] = "https://norra.example/reset?t=1&u=2" });

        // The expected output shows each kind of encoding: < and > become &lt; and &gt;, & becomes
        // &amp;, and = becomes &#x3D;, including inside the href attribute. The {{#if}} block
        // renders because ResetUrl has a value.
        Assert.Equal("<p>Hi Ann &lt;Conductor&gt;,</p><a href=\"https://norra.example/reset?t&#x3D;1&amp;u&#x3D;2\">Reset</a>", html);
        Assert.StartsWith("Invalid template syntax", broken.Message);
        Assert.Single(await context.EmailTemplates.ToListAsync());
    }
}

/*
 * Runs separate small checks, each on its own in-memory database. Some resolve handlers from the
 * desktop service collection and go through IDispatcher, seeding data in one DI scope and acting
 * in later ones. Others build a handler or service by hand on a bare context. Together they cover
 * wishlist totals, a lesson's knowledge-check questions, ruleset creation on an own and a foreign
 * layout, rolling stock value, profanity masking on wires and the fonts of the insurance PDF.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.RailCommand;
using NorraTia.Application.Commands.RollingStock;
using NorraTia.Application.Commands.Social;
using NorraTia.Application.Commands.Wishlist;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.Training;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.RailCommand.Rules;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using UglyToad.PdfPig;

namespace NorraTia.Tests.Application;

/// <summary>
/// Slips, each through its handler or service on the device-side TenantDbContext (EF InMemory,
/// operator tenant); handlers the desktop composes run through its dispatcher.
/// </summary>
public class SlipsFirstBatchTests
{
    /// <summary>
    /// The operator organization id is the tenant for seeding and commands; data meant for another
    /// organization uses a fresh Guid instead.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    /// <summary>
    /// Each call builds a new provider from the services InMemoryTenantContexts.Desktop returns.
    /// </summary>
    private static ServiceProvider Desktop()
    {
        var services = InMemoryTenantContexts.Desktop();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Seeds through a scope's own context and saves before the scope is disposed, so later scopes
    /// see the data.
    /// </summary>
    private static async Task<T> SeedAsync<T>(ServiceProvider provider, Func<TenantDbContext, T> add)
    {
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
        var seeded = add(context);
        await context.SaveChangesAsync();
        return seeded;
    }

    /// <summary>
    /// The database is named by a new Guid, so no two calls share data.
    /// </summary>
    private static TenantDbContext NewContext() => new InMemoryTenantContexts(
        new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options).CreateDbContext();

    [Fact]
    public async Task A_new_wishlist_item_is_counted_once_in_its_lists_totals()
    {
        using var provider = Desktop();
        var wishlist = await SeedAsync(provider, c =>
        {
            var organization = Organization.Create("Cedar Valley", OrganizationType.Club, "club@example.test");
            // The organization takes the operator id, so the wishlist and the commands below
            // resolve to it.
            organization.OverrideId(Org);
            c.Organizations.Add(organization);
            return c.Wishlists.Add(Wishlist.Create(Org, Guid.NewGuid(), "Diesels", isDefault: true)).Entity;
        });

        // Each item is created in its own scope, the way separate requests would be.
        foreach (var (name, price) in new[] { ("GP9", 189.99m), ("Caboose", 54.50m) })
        {
            using var scope = provider.CreateScope();
            var created = await scope.ServiceProvider.GetRequiredService<IDispatcher>()
                .SendAsync(new CreateWishlistItemCommand { OrganizationId = Org, Name = name, EstimatedPrice = price });
            Assert.True(created.Success, created.ErrorMessage);
        }

        using var read = provider.CreateScope();
        var stored = await read.ServiceProvider.GetRequiredService<TenantDbContext>().Wishlists.SingleAsync(w => w.Id == wishlist.Id);
        // 189.99 + 54.50 = 244.49 over two items, so the totals must count each item once.
        Assert.Equal((2, 244.49m), (stored.ItemCount, stored.TotalValue));
    }

    [Fact]
    public async Task A_lesson_lists_its_knowledge_check_questions()
    {
        using var provider = Desktop();
        var module = await SeedAsync(provider, c =>
        {
            var lesson = CertificationModule.CreateInteractiveModule(Guid.NewGuid(), "ops-101", "Track warrants", "Reading a warrant", 10, 1);
            c.CertificationModules.Add(lesson);
            // Both questions are knowledge checks for this lesson, and the assertion expects them
            // back in the order they were added.
            foreach (var question in new[] { "Who issues a warrant?", "What limits does it give?" })
                c.CertificationQuestionBanks.Add(CertificationQuestionBank.CreateKnowledgeCheck(
                    lesson.CertificationDefinitionId, lesson.Id, question, QuestionType.SingleChoice, """["A","B"]""", """{"index":0}"""));
            return lesson;
        });

        using var scope = provider.CreateScope();
        var content = await scope.ServiceProvider.GetRequiredService<IDispatcher>().QueryAsync(new GetModuleContentQuery { ModuleId = module.Id });

        Assert.Equal(["Who issues a warrant?", "What limits does it give?"], content!.KnowledgeCheckQuestions.Select(q => q.QuestionText));
    }

    [Fact]
    public async Task A_ruleset_is_created_with_the_id_its_rules_are_saved_under()
    {
        using var provider = Desktop();
        var layout = await SeedAsync(provider, c => c.Layouts.Add(Layout.Create(Org, "Cascade Sub", "HO", LayoutStatus.Planning)).Entity);
        using var scope = provider.CreateScope();
        var dispatcher = scope.ServiceProvider.GetRequiredService<IDispatcher>();

        var created = await dispatcher.SendAsync(new CreateRulesetCommand { LayoutId = layout.Id, Name = "Yard limits" });
        // created.RulesetId goes straight into the rule, so the save can succeed only if a ruleset
        // exists under that id.
        var saved = await dispatcher.SendAsync(new SaveRuleCommand { RulesetId = created.RulesetId, Rule = new RuleDefinition { Name = "Restricted speed" } });

        Assert.True(saved.Success, saved.ErrorMessage);
    }

    [Fact]
    public async Task A_ruleset_is_not_created_on_another_organizations_layout()
    {
        using var provider = Desktop();
        // The layout belongs to a new organization id, not to Org.
        var layout = await SeedAsync(provider, c => c.Layouts.Add(Layout.Create(Guid.NewGuid(), "Other club's layout", "HO", LayoutStatus.Planning)).Entity);
        using var scope = provider.CreateScope();

        var created = await scope.ServiceProvider.GetRequiredService<IDispatcher>()
            .SendAsync(new CreateRulesetCommand { LayoutId = layout.Id, Name = "Yard limits" });

        Assert.Equal((false, "Layout not found or access denied"), (created.Success, created.ErrorMessage));
        // IgnoreQueryFilters lists rulesets of every tenant, so the check would see a row created
        // for the other organization.
        Assert.Empty(await scope.ServiceProvider.GetRequiredService<TenantDbContext>().LayoutRulesets.IgnoreQueryFilters().ToListAsync());
    }

    [Fact]
    public async Task Rolling_stock_created_with_a_current_value_keeps_it()
    {
        using var context = NewContext();
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(Org);
        // The handler is assembled by hand around one context and a TenantService set to Org; the
        // subscription service gets nulls for its other dependencies.
        var handler = new CreateRollingStockCommandHandler(context, tenant, new LocalOperatorCurrentUserService(),
            new ActivityLogService(context, NullLogger<ActivityLogService>.Instance),
            new SubscriptionEnforcementService(context,
                new SubscriptionService(context, null!, NullLogger<SubscriptionService>.Instance, null!, null!, null!, null!, null!, null!),
                NullLogger<SubscriptionEnforcementService>.Instance),
            NullLogger<CreateRollingStockCommandHandler>.Instance,
            physicsPrecompute: null!); // the physics profile is best effort: its failure is logged, not returned

        var result = await handler.HandleAsync(new CreateRollingStockCommand { ReportingMark = "CV", RoadNumber = "1750", Type = RollingStockType.Locomotive, CurrentValue = 50m });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(50m, (await context.RollingStocks.SingleAsync()).CurrentValue);
    }

    [Fact]
    public async Task A_wire_posted_under_the_default_profanity_setting_is_stored_masked()
    {
        using var context = NewContext();
        // The configuration is empty, so moderation runs on its default profanity setting.
        var configuration = new ConfigurationBuilder().Build();
        var moderation = new AutoModerationService(context, configuration, NullLogger<AutoModerationService>.Instance,
            new AzureContentSafetyService(configuration, NullLogger<AzureContentSafetyService>.Instance));

        var result = await new SendWireCommandHandler(context, moderation).HandleAsync(new SendWireCommand
        {
            UserId = Guid.NewGuid(), OrganizationId = Org, Content = "This damn turnout derailed my crap train",
        });

        Assert.True(result.Success, result.ErrorMessage);
        // Both flagged words are replaced by asterisks while the rest of the text stays as
        // written.
        Assert.Equal("This **** turnout derailed my **** train", (await context.Wires.SingleAsync()).Content);
    }

    [Fact]
    public async Task The_insurance_report_is_set_in_its_embedded_fonts()
    {
        using var context = NewContext();
        var engine = RollingStock.Create(Org, "CV", "Cedar Valley", RollingStockType.Locomotive, "HO", "1750");
        // The engine is never saved; it goes straight to the report service.
        engine.SetValuation(250m);

        var pdf = await new InsurancePdfService(null!, context, NullLogger<InsurancePdfService>.Instance)
            .GenerateSingleItemReportAsync(engine, includePhotos: false, includeValuations: true);

        // PdfPig opens the returned document, and line breaks in the first page's text become
        // spaces so a title split across lines still matches.
        using var document = PdfDocument.Open(pdf);
        var page = document.GetPages().First();
        Assert.Contains("Insurance Documentation Report", page.Text.Replace("\n", " "));
        // At least one letter must be set in a font whose name contains Open Sans Semi.
        Assert.Contains(page.Letters, l => l.FontName.Contains("Open Sans Semi"));
    }
}

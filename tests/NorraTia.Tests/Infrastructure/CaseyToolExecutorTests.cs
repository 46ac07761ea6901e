/*
 * Calls CaseyToolExecutor directly over an EF InMemory tenant context, passing tool names and JSON
 * argument strings and parsing each JSON answer. The tests cover organisation scoping for an item
 * lookup, the shape of every tool definition, the error for an unknown tool name, and how the main
 * line feed applies its maxResults argument.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The tools AiChatbotService hands Casey: their definitions and their calls, as the chat loop makes them.
/// </summary>
public class CaseyToolExecutorTests
{
    [Fact]
    public async Task Get_item_details_returns_the_organisations_item_and_not_another_organisations()
    {
        var contexts = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        // The caller and its item use the desktop dev organisation, while the other item gets a
        // fresh organisation id.
        var org = LocalOperatorCurrentUserService.DevOrganizationId;
        var mine = RollingStock.Create(org, "UP", "Union Pacific", RollingStockType.Locomotive, "HO", "4014");
        var theirs = RollingStock.Create(Guid.NewGuid(), "SP", "Southern Pacific", RollingStockType.Locomotive, "N", "1");
        using var context = contexts.CreateDbContext();
        context.RollingStocks.AddRange(mine, theirs);
        await context.SaveChangesAsync();
        var tools = new CaseyToolExecutor(context);

        // The second call omits the last two arguments, so they are optional. Asking for another
        // organisation's item returns an error field instead of its details.
        using var found = JsonDocument.Parse(await tools.ExecuteToolAsync("get_item_details", $$"""{"itemId":"{{mine.Id}}"}""", org, Guid.NewGuid(), [], default));
        using var other = JsonDocument.Parse(await tools.ExecuteToolAsync("get_item_details", $$"""{"itemId":"{{theirs.Id}}"}""", org, Guid.NewGuid()));

        Assert.Equal("Union Pacific", found.RootElement.GetProperty("roadName").GetString());
        Assert.Equal("4014", found.RootElement.GetProperty("roadNumber").GetString());
        Assert.Equal($"Item not found: {theirs.Id}", other.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Every_definition_builds_and_an_unknown_tool_answers_an_error()
    {
        using var context = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options).CreateDbContext();
        var tools = new CaseyToolExecutor(context);

        var definitions = tools.GetToolDefinitions();
        using var unknown = JsonDocument.Parse(await tools.ExecuteToolAsync("no_such_tool", "{}", Guid.NewGuid(), Guid.NewGuid()));

        // The asserts expect thirty-two distinct tool names and a parameter schema for each
        // definition that parses as JSON. An unknown name comes back as an error object rather
        // than an exception.
        Assert.Equal(32, definitions.Select(d => d.Name).Distinct().Count());
        Assert.All(definitions, d => JsonDocument.Parse(d.ParametersJson).Dispose());
        Assert.Equal("Unknown tool: no_such_tool", unknown.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Get_main_line_takes_as_many_wires_as_the_definition_s_maxResults_asks()
    {
        var org = LocalOperatorCurrentUserService.DevOrganizationId;
        using var context = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options).CreateDbContext();
        var poster = new NorraTia.Domain.Identity.ApplicationUser { Id = Guid.NewGuid(), UserName = "poster" };
        context.Users.Add(poster);
        // Two wires exist for the organisation, posted by a stored user. With maxResults set to 1,
        // total reports the one wire taken, not the two stored.
        context.Set<Wire>().AddRange(Wire.Create(poster.Id, org, "first"), Wire.Create(poster.Id, org, "second"));
        await context.SaveChangesAsync();

        using var feed = JsonDocument.Parse(await new CaseyToolExecutor(context).ExecuteToolAsync("get_main_line", """{"maxResults":1}""", org, Guid.NewGuid()));

        Assert.Equal(1, feed.RootElement.GetProperty("total").GetInt32());
    }
}

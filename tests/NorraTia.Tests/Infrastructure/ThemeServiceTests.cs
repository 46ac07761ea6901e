/*
 * Checks a theme saved by one user, shared by code and imported by another. The imported theme's
 * generated CSS must still carry its colour and font variables and its plain custom CSS, and CSS
 * that loads an image from another host must not come through.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

public class ThemeServiceTests
{
    [Fact]
    public async Task An_imported_theme_keeps_its_colours_fonts_and_custom_css_but_loads_nothing_from_another_site()
    {
        Guid owner = Guid.NewGuid(), importer = Guid.NewGuid();
        using var context = new TenantDbContext(
            InMemoryTenantContexts.NewDatabase());
        var service = new ThemeService(context, new MemoryCache(new MemoryCacheOptions()), NullLogger<ThemeService>.Instance);

        // Runs the full round trip of owner save, share code, importer import and CSS generation.
        // Each step uses .Value!, so a failed step surfaces as a null dereference rather than as
        // an assertion message.
        async Task<string> ImportedCss(UserTheme shared)
        {
            var saved = (await service.SaveCustomThemeAsync(owner, "Harbour", shared)).Value!;
            var code = (await service.ShareThemeAsync(owner, saved.Id)).Value!;
            var imported = (await service.ImportSharedThemeAsync(importer, code)).Value!;
            return (await service.GenerateThemeCssAsync(imported)).Value!;
        }

        var plain = await ImportedCss(new UserTheme
        {
            PrimaryColor = "#1d4ed8", TextColor = "white", FontFamily = "Inter, 'Segoe UI', sans-serif",
            CustomCss = ".card { border-width: 2px; }"
        });
        var pictured = await ImportedCss(new UserTheme
        {
            PrimaryColor = "#1d4ed8", CustomCss = "body { background: url(https://images.example/harbour.jpg); }"
        });

        Assert.Contains("--primary-color: #1d4ed8;", plain);
        Assert.Contains("--text-color: white;", plain);
        Assert.Contains("--font-family: Inter, 'Segoe UI', sans-serif;", plain);
        Assert.Contains(".card { border-width: 2px; }", plain);
        Assert.Contains("--primary-color: #1d4ed8;", pictured);
        // Only the foreign host name is checked, so the url() may be stripped or the whole rule
        // dropped. The colour variable checked just above must survive either way.
        Assert.DoesNotContain("images.example", pictured);
    }
}

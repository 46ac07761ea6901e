using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Commodity to AAR car type matching: an exact commodity ranks its types from the preferred one
/// down, a commodity naming a known one matches it partially, and anything else falls back to a boxcar.
/// </summary>
public class IndustryMatchingServiceTests
{
    // The car-type rules read no database and no user.
    private readonly IndustryMatchingService _service = new(null!, null!, NullLogger<IndustryMatchingService>.Instance);

    [Fact]
    public async Task Car_types_rank_exact_then_partial_then_the_boxcar_fallback()
    {
        var exact = await _service.GetCompatibleCarTypesAsync(" Coal ");
        Assert.Equal(new[] { "HT", "HM" }, exact.Select(c => c.AarCarType));
        Assert.Equal(new[] { 100, 85 }, exact.Select(c => c.CompatibilityScore));
        Assert.True(exact[0].IsPrimary);

        var partial = await _service.GetCompatibleCarTypesAsync("steam coal");
        Assert.Equal("HT", partial[0].AarCarType);
        Assert.All(partial, c => Assert.Equal(60, c.CompatibilityScore));

        var fallback = Assert.Single(await _service.GetCompatibleCarTypesAsync("widgets"));
        Assert.Equal(("XM", 30), (fallback.AarCarType, fallback.CompatibilityScore));
    }
}

using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Webb;

/// <summary>
/// USD cost of one model call from its token counts, at the list price per million tokens;
/// cache reads bill at a tenth of the input price, cache writes at 1.25 times.
/// </summary>
public sealed class WebbCostCalculator : IWebbCostCalculator
{
    public decimal Calculate(WebbModel model, int inputTokens, int outputTokens, int cacheReadTokens, int cacheCreationTokens)
    {
        var (input, output) = model switch
        {
            WebbModel.Opus47 or WebbModel.ClaudeOpus47 => (5m, 25m),
            WebbModel.Sonnet46 or WebbModel.ClaudeSonnet46 => (3m, 15m),
            WebbModel.Haiku45 => (1m, 5m),
            _ => throw new ArgumentOutOfRangeException(nameof(model), model, "No price for this model."),
        };
        return (inputTokens * input + outputTokens * output + cacheReadTokens * input * 0.1m + cacheCreationTokens * input * 1.25m) / 1_000_000m;
    }
}

/*
 * Works out a decimal cost from a model and four separate token counts.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public interface IWebbCostCalculator
{
    decimal Calculate(WebbModel model, int inputTokens, int outputTokens, int cacheReadTokens, int cacheCreationTokens);
}

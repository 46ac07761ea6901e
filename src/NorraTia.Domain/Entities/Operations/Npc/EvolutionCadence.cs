using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Entities.Operations.Npc;

/// <summary>
/// When an NPC harness evolves: every <see cref="WarmupEvery"/> steps up to and including step
/// <see cref="WarmupUntilStep"/>, then every <see cref="SteadyEvery"/> steps. Read from a catalog
/// row's EvolutionCadenceJson.
/// </summary>
public sealed record EvolutionCadence
{
    [JsonPropertyName("warmupEvery")]
    public int WarmupEvery { get; init; } = 25;

    [JsonPropertyName("warmupUntilStep")]
    public int WarmupUntilStep { get; init; } = 200;

    [JsonPropertyName("steadyEvery")]
    public int SteadyEvery { get; init; } = 100;

    /// <summary>
    /// Null or blank JSON gives the default cadence (25 / 200 / 100), as does a field the JSON
    /// leaves out.
    /// </summary>
    public static EvolutionCadence Parse(string? json) =>
        string.IsNullOrWhiteSpace(json)
            ? new EvolutionCadence()
            : JsonSerializer.Deserialize<EvolutionCadence>(json) ?? new EvolutionCadence();

    /// <summary>
    /// Step 0 never fires; a non-positive interval never fires in its phase.
    /// </summary>
    public bool ShouldFireAtStep(int step)
    {
        if (step <= 0)
            return false;

        int every = step <= WarmupUntilStep ? WarmupEvery : SteadyEvery;
        return every > 0 && step % every == 0;
    }
}

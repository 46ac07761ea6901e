/*
 * Request body; with the shared options, a null Origin is left out of written JSON.
 */
using System.Text.Json.Serialization;

namespace NorraTia.RailCommand.Contracts;

public sealed record TurnoutCommandRequest(
    [property: JsonPropertyName("position")] string Position,
    [property: JsonPropertyName("origin")] string? Origin);

/*
 * Acknowledgement record; Reason defaults to null when the constructor call omits it.
 */
using System.Text.Json.Serialization;

namespace NorraTia.RailCommand.Contracts;

public sealed record TurnoutCommandAck(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("reason")] string? Reason = null);

/*
 * Fixed constants for the turnout command endpoint, plus one shared serializer options instance
 * that is frozen after it is built.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.RailCommand.Contracts;

public static class TurnoutCommandContract
{
    public const string Method = "POST";
    public const string PathTemplate = "/api/v1/turnout/{nodeGuid}";
    public const string PathPrefix = "/api/v1/turnout/";

    public const string NormalPosition = "Normal";
    public const string ReversePosition = "Reverse";

    public const string InternalOrigin = "Internal";

    public const int ContractVersion = 1;

    /// <summary>
    /// Format "D" gives hyphenated hex groups without braces, so the path is PathPrefix followed by
    /// an 8-4-4-4-12 GUID.
    /// </summary>
    public static string BuildPath(Guid nodeGuid) =>
        PathPrefix + nodeGuid.ToString("D");

    public static readonly JsonSerializerOptions JsonSerializerOptions = BuildJsonSerializerOptions();

    private static JsonSerializerOptions BuildJsonSerializerOptions()
    {
        // The records' JsonPropertyName attributes override the snake_case policy, and null
        // properties are omitted when writing.
        var options = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() },
        };
        // Passing true fills in the default type resolver before locking, so callers cannot mutate
        // the shared static instance.
        options.MakeReadOnly(true);
        return options;
    }
}

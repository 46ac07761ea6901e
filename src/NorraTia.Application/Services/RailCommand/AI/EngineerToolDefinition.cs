namespace NorraTia.Application.Services.RailCommand.AI;

/// <summary>
/// A tool offered to the AI engineer: its name, description and JSON schema of its parameters.
/// </summary>
public sealed record EngineerToolDefinition(
    string Name,
    string Description,
    string ParametersJson);

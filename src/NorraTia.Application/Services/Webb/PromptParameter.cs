namespace NorraTia.Application.Services.Webb;

/// <summary>
/// Schema entry for a single parameter exposed by a skill prompt template.
/// Front-end renders these as form inputs (admin UI).
/// </summary>
public sealed record PromptParameter(
    string Name,
    string Type,                       // "string" | "int" | "boolean" | "date" | "select"
    bool Required = false,
    string? Placeholder = null,
    string? DefaultValue = null,
    IReadOnlyList<string>? Options = null);

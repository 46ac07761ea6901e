namespace NorraTia.Domain.Enums;

/// <summary>
/// Claude model tier used by the Webb assistant.
/// </summary>
public enum WebbModel
{
    Opus47 = 0,
    Sonnet46 = 1,
    Haiku45 = 2,
    ClaudeOpus47 = 3,
    ClaudeSonnet46 = 4
}

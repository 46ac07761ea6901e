namespace NorraTia.Domain.Enums.Content;

/// <summary>
/// Type of a content envelope (what shape its payload has).
/// </summary>
public enum ContentType
{
    Procedure = 0,
    Event = 1,
    Narrative = 2,
    Briefing = 3,
    Tutorial = 4,
    DailyChallenge = 5,
    ColdOpen = 6
}

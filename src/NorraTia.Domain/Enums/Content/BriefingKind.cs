namespace NorraTia.Domain.Enums.Content;

/// <summary>
/// Kind of a briefing.
/// </summary>
public enum BriefingKind
{

}

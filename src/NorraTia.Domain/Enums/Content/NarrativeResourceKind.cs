namespace NorraTia.Domain.Enums.Content;

/// <summary>
/// Kind of narrative resource.
/// </summary>
public enum NarrativeResourceKind
{

}

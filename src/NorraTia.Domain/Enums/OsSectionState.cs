namespace NorraTia.Domain.Enums;

/// <summary>
/// State of an OS section.
/// </summary>
public enum OsSectionState
{

}

namespace NorraTia.Domain.Models.Content.SlideShape;

/// <summary>
/// Kind of transition out of a cold open.
/// </summary>
public enum ColdOpenTransitionKind
{

}

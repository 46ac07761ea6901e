namespace NorraTia.Domain.Models.Content.SlideShape;

/// <summary>
/// Kind of a slide.
/// </summary>
public enum SlideKind
{

}

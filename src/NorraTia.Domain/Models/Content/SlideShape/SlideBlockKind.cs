namespace NorraTia.Domain.Models.Content.SlideShape;

/// <summary>
/// Kind of a slide body block.
/// </summary>
public enum SlideBlockKind
{

}

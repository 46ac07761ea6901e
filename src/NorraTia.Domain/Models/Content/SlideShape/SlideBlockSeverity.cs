namespace NorraTia.Domain.Models.Content.SlideShape;

/// <summary>
/// Severity of a callout slide block.
/// </summary>
public enum SlideBlockSeverity
{

}

namespace NorraTia.Domain.Models.Content;

/// <summary>
/// Rating of a content ending.
/// </summary>
public enum ContentEndingRating
{

}

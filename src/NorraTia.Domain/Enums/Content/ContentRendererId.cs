namespace NorraTia.Domain.Enums.Content;

/// <summary>
/// Renderer a piece of content is made for.
/// </summary>
public enum ContentRendererId
{
    Ue5 = 0,
    Babylon = 1,
    Text = 2
}

namespace NorraTia.Domain.Enums.Content;

/// <summary>
/// How a content item was authored.
/// </summary>
public enum ContentAuthorshipMode
{

}

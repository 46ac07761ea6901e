namespace NorraTia.Domain.Enums.Content;

/// <summary>
/// How a content payload is supplied.
/// </summary>
public enum ContentPayloadMode
{

}

namespace NorraTia.Domain.Models.Content.SlideShape;

/// <summary>
/// One subject of a <see cref="ColdOpenIntent"/>; no field of it is read yet.
/// </summary>
public sealed class ColdOpenSubject
{
}

namespace NorraTia.Domain.Enums.Content;

/// <summary>
/// Operation a content effect applies.
/// </summary>
public enum ContentEffectOp
{

}

namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of code to generate.
/// </summary>
public enum CodeType
{

}

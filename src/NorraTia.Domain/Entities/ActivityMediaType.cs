namespace NorraTia.Domain.Entities;

/// <summary>
/// Type of an activity media file.
/// </summary>
public enum ActivityMediaType
{

}

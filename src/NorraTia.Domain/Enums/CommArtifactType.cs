namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of artifact a role communication carries.
/// </summary>
public enum CommArtifactType
{

}

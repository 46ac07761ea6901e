namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Role of a node in the hardware mesh.
/// </summary>
public enum MeshNodeRole
{

}

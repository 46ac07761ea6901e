namespace NorraTia.Domain.Entities;

/// <summary>
/// How the location of a container is given.
/// </summary>
public enum ContainerLocationMode
{

}

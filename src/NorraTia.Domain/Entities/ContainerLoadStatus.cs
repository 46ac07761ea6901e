namespace NorraTia.Domain.Entities;

/// <summary>
/// Load status of an intermodal container.
/// </summary>
public enum ContainerLoadStatus
{
    Empty = 0
}

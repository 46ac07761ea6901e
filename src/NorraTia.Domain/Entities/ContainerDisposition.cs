namespace NorraTia.Domain.Entities;

/// <summary>
/// Disposition of an intermodal container.
/// </summary>
public enum ContainerDisposition
{
    Active = 0,
    Lost = 1,
    Scrapped = 2,
    InRepair = 3
}

namespace NorraTia.Domain.Entities;

/// <summary>
/// Equipment class of an intermodal container.
/// </summary>
public enum ContainerEquipmentClass
{

}

/*
 * Bundles the binary data with its class map, TLV blocks, classified items and container info, all
 * required when constructed. AssembledObjects and GuidInventory start empty, and because only
 * their list references are init-only, items can still be added to them later.
 */
namespace NorraTia.Infrastructure.Services.TrainController.Models;

public class MfcParseContext
{
    public required byte[] BinaryData { get; init; }
    public required List<MfcClassDefinition> ClassMap { get; init; }
    public required List<TlvBlock> Blocks { get; init; }
    public required List<ClassifiedItem> ClassifiedItems { get; init; }
    public required ContainerResult ContainerInfo { get; init; }
    public List<MfcAssembledObject> AssembledObjects { get; init; } = [];
    /// <summary>
    /// Inventory of GUIDs found in the file with their offsets.
    /// </summary>
    public List<(int Offset, string Guid)> GuidInventory { get; init; } = [];
}

/*
 * Describes one object found between two offsets in the binary data under a given class
 * definition, with optional name, DCC address, GUID, grid cells and model path that stay null
 * until set, plus lists for all GUIDs and tags gathered for it.
 */
namespace NorraTia.Infrastructure.Services.TrainController.Models;

public class MfcAssembledObject
{
    public required MfcClassDefinition ClassDef { get; init; }
    public required int StartOffset { get; init; }
    public required int EndOffset { get; init; }
    /// <summary>
    /// Computed on each read, for example offsets 100 to 164 give 64, and it goes negative if
    /// EndOffset precedes StartOffset.
    /// </summary>
    public int Length => EndOffset - StartOffset;
    public string Name { get; set; } = null;
    public int? DccAddress { get; set; } = null;
    public string Guid { get; set; } = null;
    public int? GridCol { get; set; } = null;
    public int? GridRow { get; set; } = null;
    public int? GridCol2 { get; set; } = null;
    public int? GridRow2 { get; set; } = null;
    public string YraModelPath { get; set; } = null;
    public List<string> AllGuids { get; init; } = [];
    public List<TlvTag> Tags { get; init; } = [];
}

/*
 * Groups the TLV tags read between two offsets with the nearest class definition, plus an optional
 * GUID and model path.
 */
namespace NorraTia.Infrastructure.Services.TrainController.Models;

public class TlvBlock
{
    public int StartOffset { get; init; }
    public int EndOffset { get; init; }
    public int Length => EndOffset - StartOffset;
    public List<TlvTag> Tags { get; init; } = [];
    public MfcClassDefinition NearestClass { get; init; }

    /// <summary>
    /// Takes the first tag of type 26 or 42, and is null when there is none, which also leaves
    /// DecodedName null.
    /// </summary>
    public TlvTag NameTag => Tags.FirstOrDefault(t => t.Type is 26 or 42);
    /// <summary>
    /// Only the first type 40 tag is used, even if several exist.
    /// </summary>
    public TlvTag DccTag => Tags.FirstOrDefault(t => t.Type == 40);
    public string DecodedName => NameTag?.DecodedString;
    public string GuidValue { get; init; } = null;

    /// <summary>
    /// Embedded YRA model reference.
    /// </summary>
    public string YraModelPath { get; init; } = null;
}

/*
 * Holds one tag's type byte, offset and raw bytes, with optional decoded string, 16-bit
 * little-endian and 64-bit float views.
 */
namespace NorraTia.Infrastructure.Services.TrainController.Models;

public class TlvTag
{
    public byte Type { get; init; }
    public int Offset { get; init; }
    public ReadOnlyMemory<byte> RawData { get; init; }
    public string DecodedString { get; init; } = null!;
    public int? DecodedInt16LE { get; init; }
    public double? DecodedFloat64 { get; init; }
}

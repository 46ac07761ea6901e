/*
 * Turns each E7 15 00 coordinate tag into an object. It reads four little-endian 16-bit grid
 * values after the tag and drops the tag if any is 500 or more. It then ties the tag to the
 * closest class definition at or before it, no more than 256 bytes back. The object's range runs
 * from that definition to 512 bytes past the tag, and helpers take name, DCC address, GUIDs and
 * model path from within it. Ranges of neighbouring objects can overlap, so one GUID or path can
 * be attached to several objects.
 */
using System.Buffers.Binary;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Assembles MfcClassDefinition + property clusters into objects anchored at coordinate tags.
/// Each assembled object starts at the nearest preceding class definition (within
/// <c>BackwardSearchWindow</c> bytes) and extends <c>ForwardSearchWindow</c> bytes past the
/// coordinate tag for property extraction (tag 0x15 coordinates, tag 0x1A/0x2A name,
/// tag 0x28 DCC address decoded via DccAddressDecoder, guid inventory, YRA model path).
/// </summary>
public class ObjectAssembler
{
    private const int MaxReasonableGridCoord = 500;
    private const int BackwardSearchWindow = 256;
    private const int ForwardSearchWindow = 512;

    public List<MfcAssembledObject> Assemble(
        byte[] data,
        List<MfcClassDefinition> classMap,
        List<(int Offset, string Guid)> guidInventory)
    {
        List<int> coordOffsets = FindCoordinateTags(data);

        if (coordOffsets.Count == 0)
            return [];

        List<MfcClassDefinition> sortedClasses = [.. classMap.OrderBy(c => c.Offset)];
        List<(int Offset, string Guid)> sortedGuids = [.. guidInventory.OrderBy(g => g.Offset)];

        List<MfcAssembledObject> results = new(coordOffsets.Count);

        for (int i = 0; i < coordOffsets.Count; i++)
        {
            int coordOffset = coordOffsets[i];

            // Needs bytes through coordOffset + 10, the high byte of the last grid value.
            if (coordOffset + 10 >= data.Length)
                continue;

            int col1 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(coordOffset + 3));
            int row1 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(coordOffset + 5));
            int col2 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(coordOffset + 7));
            int row2 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(coordOffset + 9));

            // Any value of 500 or more drops the tag, with no object produced.
            if (col1 >= MaxReasonableGridCoord || row1 >= MaxReasonableGridCoord
                || col2 >= MaxReasonableGridCoord || row2 >= MaxReasonableGridCoord)
                continue;

            MfcClassDefinition? classDef = FindNearestClassBefore(sortedClasses, coordOffset, BackwardSearchWindow);

            if (classDef is null)
                continue;

            int startOffset = classDef.Offset;
            int endOffset = Math.Min(data.Length, coordOffset + ForwardSearchWindow);

            MfcAssembledObject obj = new()
            {
                ClassDef = classDef,
                StartOffset = startOffset,
                EndOffset = endOffset,
                GridCol = col1,
                GridRow = row1,
                GridCol2 = col2,
                GridRow2 = row2,
            };

            int scanFrom = Math.Max(startOffset, coordOffset - BackwardSearchWindow);
            ExtractName(data, scanFrom, endOffset, obj);
            // The DCC search begins at the coordinate tag, not at the class header, so an E7 28 00
            // entry between the two is ignored.
            ExtractDccAddress(data, coordOffset, endOffset, obj);
            ExtractGuids(sortedGuids, startOffset, endOffset, obj);
            obj.YraModelPath = FindYraPathInRange(data, startOffset, endOffset);
            results.Add(obj);
        }

        return results;
    }

    private static List<int> FindCoordinateTags(byte[] data)
    {
        List<int> offsets = [];
        // Stopping 11 bytes short keeps the whole 11-byte tag and coordinate block inside the
        // buffer.
        int upper = data.Length - 11;

        for (int i = 0; i <= upper; i++)
        {
            if (data[i] == 0xE7
                && data[i + 1] == 0x15
                && data[i + 2] == 0x00)
                offsets.Add(i);
        }

        return offsets;
    }

    private static MfcClassDefinition? FindNearestClassBefore(
        List<MfcClassDefinition> sorted, int targetOffset, int maxDistance)
    {
        // Binary search for the last definition at or before the target: with definitions at 100
        // and 900, a tag at 1000 gets 900 (distance 100), while a tag at 1300 gets null because
        // 400 exceeds the 256-byte limit.
        int lo = 0, hi = sorted.Count - 1, bestIdx = -1;

        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;

            if (sorted[mid].Offset <= targetOffset)
            {
                bestIdx = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        if (bestIdx < 0)
            return null;

        if (targetOffset - sorted[bestIdx].Offset > maxDistance)
            return null;

        return sorted[bestIdx];
    }

    private static void ExtractName(byte[] data, int from, int to, MfcAssembledObject obj)
    {
        // The header and length byte must lie before to; the name itself may run past to but not
        // past the buffer.
        int upper = Math.Min(to - 4, data.Length - 4);

        for (int i = from; i < upper; i++)
        {
            // Accepts E7 1A 00 or E7 2A 00, then a 01 byte and a length of 1-119; only the first
            // character is checked as printable, and the first match wins.
            if (data[i] != 0xE7 || data[i + 2] != 0x00)
                continue;

            byte fmt = data[i + 1];

            if (fmt != 0x1A && fmt != 0x2A)
                continue;

            if (data[i + 3] != 0x01)
                continue;

            int len = data[i + 4];

            if (len is < 1 or >= 120)
                continue;

            if (i + 5 + len > data.Length)
                continue;

            string name = System.Text.Encoding.ASCII.GetString(data, i + 5, len);

            if (name.Length == 0 || name[0] < ' ' || name[0] > '~')
                continue;

            obj.Name = name;
            return;
        }
    }

    private static void ExtractDccAddress(byte[] data, int from, int to, MfcAssembledObject obj)
    {
        int upper = Math.Min(to - 2, data.Length - 2);

        // The first E7 28 00 tag whose payload DccAddressDecoder accepts supplies the address;
        // rejected tags are passed over.
        for (int i = from; i < upper; i++)
        {
            if (data[i] != 0xE7 || data[i + 1] != 0x28
                || data[i + 2] != 0x00)
                continue;

            int? addr = DccAddressDecoder.TryDecodeAt(data, i);

            if (addr is null)
                continue;

            obj.DccAddress = addr.Value;
            return;
        }
    }

    private static void ExtractGuids(
        List<(int Offset, string Guid)> sortedGuids, int from, int to, MfcAssembledObject obj)
    {
        // Lower-bound search: insertion ends at the first GUID whose offset is at least from, or
        // at Count when none is.
        int lo = 0, hi = sortedGuids.Count - 1, insertion = sortedGuids.Count;

        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;

            if (sortedGuids[mid].Offset >= from)
            {
                insertion = mid;
                hi = mid - 1;
            }
            else
            {
                lo = mid + 1;
            }
        }

        for (int i = insertion; i < sortedGuids.Count; i++)
        {
            if (sortedGuids[i].Offset >= to)
                break;

            obj.AllGuids.Add(sortedGuids[i].Guid);
            // AllGuids receives every GUID with offset in [from, to); Guid keeps the first of
            // them, as ??= does not overwrite.
            obj.Guid ??= sortedGuids[i].Guid;
        }
    }

    private static string? FindYraPathInRange(byte[] data, int from, int to)
    {
        byte[][] prefixes = [
            System.Text.Encoding.ASCII.GetBytes("$DEFAULTDIR/"),
            System.Text.Encoding.ASCII.GetBytes("$CUSTOMDIR/"),
        ];

        // The $DEFAULTDIR/ prefix is searched over the whole range before $CUSTOMDIR/, so a
        // default-dir path wins even when a custom-dir one comes earlier.
        foreach (byte[] prefix in prefixes)
        {
            for (int i = from; i <= to - prefix.Length && i <= data.Length - prefix.Length; i++)
            {
                bool match = true;

                for (int pi = 0; pi < prefix.Length; pi++)
                {
                    if (data[i + pi] != prefix[pi])
                    {
                        match = false;
                        break;
                    }
                }

                if (!match)
                    continue;

                int end = i;

                // Extends over printable ASCII, stopping at to, 512 bytes from the prefix, or the
                // buffer end.
                while (end < to && end < i + ForwardSearchWindow && end < data.Length
                    && data[end] is >= (byte)' ' and <= (byte)'~')
                {
                    end++;
                }

                if (end <= i + 4)
                    continue;

                string raw = System.Text.Encoding.ASCII.GetString(data, i, end - i);
                int yraIdx = raw.IndexOf(".yra", StringComparison.OrdinalIgnoreCase);

                if (yraIdx < 0)
                    continue;

                // Cuts after the first ".yra" in any case, so "$CUSTOMDIR/Foo.YRA" followed by
                // more printable text returns "$CUSTOMDIR/Foo.YRA"; a run without it lets the scan
                // continue.
                return raw[..(yraIdx + 4)];
            }
        }

        return null;
    }
}

/*
 * Finds serialized class-name records by scanning every offset for an FF FF marker followed by a
 * schema number of 1-10, a name length of 2-50 and a printable name starting with 'C'. A second
 * pass learns 16-bit values with the top bit set that recur just before E7 15 00 coordinate tags.
 * It appends a definition at each of their offsets, copying the nearest earlier
 * CSwitchboardElement-prefixed definition. Header hits come first in offset order and learned
 * entries after them, so the result is not sorted as a whole.
 */
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Streaming scanner that locates CObClass::SerializeName entries in TC content.
/// Format:
///   FF FF | SchemaVersion (uint16 LE, 1-10) | NameLength (uint16 LE, 2-50) | <NameLength ASCII char>
///   The name starts with 'C' and all its characters are 0x20-0x7E.
/// Afterwards, back-references to CSwitchboardElement classes are learned from recurring
/// 16-bit patterns that precede coordinate tags.
/// </summary>
public class MfcClassScanner
{
    private const string SwitchboardPrefix = "CSwitchboardElement";

    public List<MfcClassDefinition> Scan(byte[] data)
    {
        List<MfcClassDefinition> definitions = [];

        int endOffset = data.Length - 6; 

        for (int offset = 0; offset <= endOffset; offset++)
        {
            if (data[offset] != 0xFF || data[offset + 1] != 0xFF)
                continue;

            int schemaVer = data[offset + 2] | (data[offset + 3] << 8);
            // Little-endian fields: bytes 01 00 13 00 give schema 1 and a 19-byte name, the length
            // of "CSwitchboardElement".
            int nameLen = data[offset + 4] | (data[offset + 5] << 8);

            if (schemaVer < 1 || schemaVer > 10)
                continue;
            if (nameLen is < 2 or > 50)
                continue;
            if (offset + 6 + nameLen > data.Length)
                continue;

            if (data[offset + 6] != (byte)'C')
                continue;

            bool validChars = true;

            for (int ci = 0; ci < nameLen; ci++)
            {
                byte c = data[offset + 6 + ci];

                if (c < (byte)' ' || c > (byte)'~')
                {
                    validChars = false;
                    break;
                }
            }

            if (!validChars)
                continue;

            string className = System.Text.Encoding.ASCII.GetString(data, offset + 6, nameLen);
            definitions.Add(new MfcClassDefinition(offset, className, schemaVer, nameLen));
            // With the loop's own increment the next test starts at offset + 6 + nameLen, just
            // past the name, so name bytes are never taken as a new header.
            offset += 5 + nameLen;
        }

        LearnBackReferences(data, definitions);
        return definitions;
    }

    private static void LearnBackReferences(byte[] data, List<MfcClassDefinition> definitions)
    {
        List<MfcClassDefinition> primaries = definitions
            .Where(d => d.ClassName.StartsWith(SwitchboardPrefix, StringComparison.Ordinal))
            .OrderBy(d => d.Offset)
            .ToList();

        if (primaries.Count == 0)
            return;

        int firstPrimary = primaries[0].Offset;
        int lastPrimary = primaries[^1].Offset;
        // The learning range runs from the first switchboard header to 200,000 bytes past the last
        // one, clamped to the buffer.
        int endOffset = Math.Min(data.Length, lastPrimary + 200_000);

        List<int> coordinateOffsets = [];

        for (int i = firstPrimary; i < endOffset - 10; i++)
        {
            if (data[i] == 0xE7 && data[i + 1] == 0x15 && data[i + 2] == 0x00)
                coordinateOffsets.Add(i);
        }

        if (coordinateOffsets.Count < 5)
            return;

        Dictionary<ushort, int> counts = [];
        Dictionary<ushort, int> firstOffsets = [];

        foreach (int coord in coordinateOffsets)
        {
            // Up to 30 bytes before each tag, never before the first switchboard header; wi <
            // coord - 1 keeps both bytes of the pair ahead of the tag.
            int windowStart = Math.Max(firstPrimary, coord - 30);

            for (int wi = windowStart; wi < coord - 1; wi++)
            {
                ushort pattern = (ushort)(data[wi] | (data[wi + 1] << 8));

                // Bytes 03 80 read as 0x8003 and are counted; values without the top bit are
                // skipped, and so is FFFF, the header marker.
                if ((pattern & 0x8000) == 0 || pattern == 0xFFFF)
                    continue;

                counts.TryGetValue(pattern, out int c);
                counts[pattern] = c + 1;

                if (!firstOffsets.ContainsKey(pattern))
                    firstOffsets[pattern] = wi;
            }
        }

        // Sorted snapshot taken before any additions, so learned entries never become the owner of
        // another pattern.
        List<MfcClassDefinition> sortedDefs = [.. definitions.OrderBy(d => d.Offset)];

        foreach ((ushort pattern, int count) in counts)
        {
            // Only values counted three or more times across all windows are used.
            if (count < 3)
                continue;

            int wiOffset = firstOffsets[pattern];
            MfcClassDefinition? innermost = null;

            // Walks back to the last switchboard definition before the pattern's first occurrence;
            // with none, the pattern is dropped.
            for (int si = sortedDefs.Count - 1; si >= 0; si--)
            {
                if (sortedDefs[si].Offset >= wiOffset)
                    continue;

                if (!sortedDefs[si].ClassName.StartsWith(SwitchboardPrefix, StringComparison.Ordinal))
                    continue;

                innermost = sortedDefs[si];
                break;
            }

            if (innermost is null)
                continue;

            // Each occurrence followed by an E7 15 00 tag starting 2 to 31 bytes after it becomes
            // a definition at its own offset, copying the owner's name, schema version and name
            // length.
            for (int i = firstPrimary; i < endOffset - 1; i++)
            {
                ushort p = (ushort)(data[i] | (data[i + 1] << 8));

                if (p != pattern)
                    continue;

                bool nearCoord = false;

                for (int ei = i + 2; ei < Math.Min(i + 32, endOffset - 2); ei++)
                {
                    if (data[ei] == 0xE7 && data[ei + 1] == 0x15 && data[ei + 2] == 0x00)
                    {
                        nearCoord = true;
                        break;
                    }
                }

                if (!nearCoord)
                    continue;

                definitions.Add(new MfcClassDefinition(i, innermost.ClassName,
                    innermost.SchemaVersion, innermost.NameLength));
            }
        }
    }
}

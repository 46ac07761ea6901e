/*
 * Splits a byte buffer into blocks that lie between consecutive E7 05 00 delimiters, then decodes
 * each block's tags, a hex GUID, a ".yra" model path and the class that precedes it. Extract finds
 * every delimiter offset and pairs each one with the next to form a block. ExtractTags,
 * FindGuidInRange, FindYraPathInRange and FindNearestClass each scan that range independently.
 * FindNearestClass needs classMap sorted by Offset ascending. Each tag's RawData wraps the
 * caller's array rather than copying it.
 */
using System.Text;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Extracts individual TLV blocks from raw binary data.
/// Each block starts with the delimiter <c>E7 05 00</c>.
/// </summary>
public class TlvBlockExtractor
{
    /// <summary>Extracts all TLV blocks from the raw data.</summary>
    public List<TlvBlock> Extract(byte[] data, List<MfcClassDefinition> classMap)
    {
        var delimiters = FindDelimiters(data);
        // A block needs both a starting and an ending delimiter, so bytes after the last delimiter
        // never form a block.
        if (delimiters.Count < 2)
            return [];

        var blocks = new List<TlvBlock>();
        for (var i = 0; i < delimiters.Count - 1; i++)
        {
            var start = delimiters[i];
            var end   = delimiters[i + 1];

            // Spans shorter than 10 bytes are skipped; for example, delimiters at 100 and 108 give
            // 8 bytes and produce no block.
            if (end - start < 10)
                continue;

            // The tag scan starts at start + 3 to step over the block's own delimiter, while the
            // GUID and path searches include it.
            var tags      = ExtractTags(data, start + 3, end);
            var guid      = FindGuidInRange(data, start, end);
            var yraPath   = FindYraPathInRange(data, start, end);
            var nearClass = FindNearestClass(classMap, start);

            blocks.Add(new TlvBlock
            {
                StartOffset   = start,
                EndOffset     = end,
                Tags          = tags,
                GuidValue     = guid,
                YraModelPath  = yraPath,
                NearestClass  = nearClass,
            });
        }

        return blocks;
    }

    private static List<int> FindDelimiters(byte[] data)
    {
        var result = new List<int>();
        // The scan allows overlapping matches, and data shorter than 3 bytes yields no delimiters.
        for (var i = 0; i <= data.Length - 3; i++)
        {
            if (data[i] == 0xE7
                && data[i + 1] == 0x05
                && data[i + 2] == 0x00)
                result.Add(i);
        }

        return result;
    }

    private static List<TlvTag> ExtractTags(byte[] data, int from, int to)
    {
        // Collect tag positions without allocating per-candidate.
        var tagPositions = new List<int>();
        // Any byte may sit between E7 and 00, so chance matches inside payload bytes also become
        // candidates. The bound keeps i + 2 inside the block.
        for (var i = from; i < to - 2; i++)
        {
            if (data[i] == 0xE7 && data[i + 2] == 0x00)
                tagPositions.Add(i);
        }

        var tags = new List<TlvTag>();

        for (var ti = 0; ti < tagPositions.Count; ti++)
        {
            var pos     = tagPositions[ti];
            var tagByte = data[pos + 1];
            // The delimiter pattern is a candidate but is not emitted as a tag.
            if (tagByte == 0x05)
                continue;

            // Bound the value region by the NEXT tag rather than the next
            // delimiter.
            var valueEnd = to;
            for (var j = ti + 1; j < tagPositions.Count; j++)
            {
                // Candidates closer than 3 bytes overlap this header, so the value runs from pos +
                // 3 to the first candidate at least 3 bytes on, or to the block end.
                if (tagPositions[j] >= pos + 3)
                {
                    valueEnd = tagPositions[j];
                    break;
                }
            }

            // Decoded string / int / double are tag-type specific.
            string?           decodedString   = null;
            int?              decodedInt16    = null;
            double?           decodedFloat64  = null;

            // Tag 26 (0x1A) / 42 (0x2A) — framed string tags. Both use the layout
            //   E7 1A 00 01 LL <ASCII bytes>
            // LL is a single-byte size at pos+4.
            if ((tagByte == 26 || tagByte == 42)
                && pos + 4 < to
                && data[pos + 3] == 1)
            {
                var len = data[pos + 4];
                // For E7 1A 00 01 05 followed by five bytes, len is 5. It is checked against the
                // block end, not valueEnd, so the string can extend past the next candidate.
                if (len > 0 && pos + 5 + len <= to)
                    decodedString = Encoding.ASCII.GetString(data, pos + 5, len);
            }
            if (tagByte == 0x16)
                decodedString = FindGuidInRange(data, pos + 3, valueEnd);

            if (tagByte == 28 || tagByte == 41)
            {
                if (valueEnd - (pos + 3) >= 2)
                    decodedInt16 = (data[pos + 3] | (data[pos + 4] << 8));
            }
            if (tagByte == 40)
            {
                decodedInt16 = DccAddressDecoder.TryDecodeFramed(data, pos, valueEnd);
            }

            if (tagByte == 30 && (valueEnd - (pos + 3)) >= 8)
            {
                try
                {
                    // BitConverter reads the 8 bytes in the machine's byte order. NaN and
                    // infinities are dropped, so only finite values are stored.
                    var v = BitConverter.ToDouble(data, pos + 3);
                    if (!double.IsNaN(v) && !double.IsInfinity(v))
                        decodedFloat64 = v;
                }
                catch
                {
                    // leave null
                }
            }

            tags.Add(new TlvTag
            {
                Type            = tagByte,
                Offset          = pos,
                RawData         = new ReadOnlyMemory<byte>(data, pos + 3, valueEnd - (pos + 3)),
                DecodedString   = decodedString,
                DecodedInt16LE  = decodedInt16,
                DecodedFloat64  = decodedFloat64,
            });
        }

        return tags;
    }

    private static string? FindGuidInRange(byte[] data, int from, int to)
    {
        // Look for ##XXXXXXXX## (12 bytes).
        for (var i = from; i <= to - 12; i++)
        {
            // This returns the first ##xxxxxxxx## run whose 8 inner characters are all digits or
            // lowercase a–f.
            if (data[i] == (byte)'#' && data[i + 1] == (byte)'#')
            {
                if (i + 11 >= data.Length)
                    break;

                if (data[i + 10] == (byte)'#' && data[i + 11] == (byte)'#')
                {
                    var value = Encoding.ASCII.GetString(data, i + 2, 8);
                    if (value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                        return value;
                }
            }
        }

        return null;
    }

    private static string? FindYraPathInRange(byte[] data, int from, int to)
    {
        var prefixes = new[]
        {
            Encoding.ASCII.GetBytes("$DEFAULTDIR/"),
            Encoding.ASCII.GetBytes("$CUSTOMDIR/"),
        };

        foreach (var prefix in prefixes)
        {
            // $DEFAULTDIR/ is searched across the whole range first, so its match wins even over
            // an earlier $CUSTOMDIR/.
            for (var i = from; i <= to - prefix.Length; i++)
            {
                var match = true;
                for (var j = 0; j < prefix.Length; j++)
                {
                    if (data[i + j] != prefix[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (!match)
                    continue;

                // Walk to the end of the printable run.
                var end = i;
                // The run stops at the first non-printable byte, the block end or 512 bytes.
                while (end < to && end < i + 512 && data[end] >= 32 && data[end] <= 126)
                    end++;

                if (end <= i + 4)
                    continue;

                var path = Encoding.ASCII.GetString(data, i, end - i);
                // Trim at ".yra" if present beyond the prefix.
                var yra = path.IndexOf(".yra", StringComparison.OrdinalIgnoreCase);
                // The ".yra" match ignores case but keeps the original text. "$CUSTOMDIR/loco.yra"
                // followed by a NUL becomes "$CUSTOMDIR/loco.yra". A run without ".yra" is skipped
                // and the scan goes on.
                if (yra >= 0)
                    return path[..(yra + 4)];
            }
        }

        return null;
    }

    private static MfcClassDefinition? FindNearestClass(List<MfcClassDefinition> classMap, int blockOffset)
    {
        if (classMap.Count == 0)
            return null;

        // Classes are sorted by Offset ascending; binary-search for the last class
        // whose offset <= blockOffset.
        var lo = 0;
        var hi = classMap.Count - 1;
        var idx = -1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            // This keeps the last index whose Offset is at most blockOffset. With offsets 0, 50
            // and 200 and a block at 120, idx ends at 1.
            if (classMap[mid].Offset <= blockOffset)
            {
                idx = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        // When every class starts after the block, there is no match.
        if (idx < 0)
            return null;

        return classMap[idx];
    }
}

using System.Buffers.Binary;
using System.Text;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Decodes the TrainController <c>.yrrg</c> Connection table: the accessory cells placed
/// on a panel grid (turnouts, toggles and feedback contacts). It works on the
/// decompressed stream of the Train payload.
///
/// Record anatomy (relative to the record start q0 = the 0xAA 0x01 run):
/// <code>
///   +2 u16 system index ; +4 u32 value ; +8 u32 flags
///   +12..+15 = aa 01 aa 01               ; switch records also carry aa 01 at +16/+17
///   switch:   +26/+27/+28 = 00 00 01, +29..+37 zero, +38 u16 kind word, +40 u8 sub
///       1/2 = left turnout      1/3 = right turnout    12/13 = toggle (x-turnout)
///   feedback: +24/+25/+26 = 00 00 01, +27..+35 zero, +36 u16 = 0f, +38 = 0e
///   > name run: 01 &lt;len&gt; &lt;ASCII&gt; then a short tail ending in FF (switch: FF FF)
///   > value node: 0x64 at name terminator + 72; inline cell u16 col / u16 row at +80/+82
///   > raw cell anchor: e7 0a 00 (fallback e7 15 00) followed by u16 col ; u16 row
/// </code>
///
/// Coordinate truth:
/// - for switches a raw e7-0a-00 anchor WINS over an inline value that disagrees with
///   it; the disagreement is reported as a warning, never silent;
/// - for feedback contacts the inline value is taken first, then the e7-0a-00 anchor,
///   then the e7-15-00 anchor.
///
/// Feedback (FeedbackContact) 4-byte value at +4:
/// - 1..=500000 → General-Input, address = (value-1)/16+1,
///   channel = ((value-1)%16)+1 (value 48 → addr 3 ch 1)
/// - &gt;= 500001 → PlainNumber at the wire address (value - 500000)
/// - 0 is "no feedback address encoded" and is skipped with a warning.
///
/// Unvalidated shapes are warned, never guessed; every warning carries its own offsets.
/// </summary>
public sealed class YrrgConnectionReader
{
    /// <summary>Structural anchor that starts every connection record.</summary>
    private static readonly byte[] Aa01 = { 0xAA, 0x01 };
    /// <summary>e7-0a-00 / e7-15-00 raw cell anchors.</summary>
    private static readonly byte[] E70A00 = { 0xE7, 0x0A, 0x00 };
    private static readonly byte[] E71500 = { 0xE7, 0x15, 0x00 };
    /// <summary>
    /// Upper bound for a column or row, inline or anchored; larger values are treated as no cell.
    /// The bound itself (256) is accepted.
    /// </summary>
    private const int MaxCell = 256;

    /// <summary>
    /// Decompresses the given Train payload and scans it for accessory cells:
    /// ConnectionSwitch (kind word 1 with sub 2 left / sub 3 right turnout, kind word 12
    /// with sub 13 toggle) and FeedbackContact (kind word 0x0F with sub 0x0E).
    /// </summary>
    /// <param name="rawInner">The Train payload bytes.</param>
    /// <param name="warnings">Optional sink for unvalidated-shape / conflict notes
    /// (each carries its own offsets).</param>
    /// <returns>Switches first, then feedback contacts, each in discovery order; empty
    /// for files that carry no Connection table.</returns>
    public IReadOnlyList<YrrgAccessory> Read(byte[] rawInner, ICollection<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(rawInner);

        // The raw offset map lets decompressed record positions locate the raw bytes
        // in which the cell anchors are searched.
        var decompressed = RleDecompressor.DecompressAll(rawInner);
        var d = decompressed.Bytes;
        var omap = decompressed.RawOffsets;

        var panels = DetectPanels(d);
        var recordStarts = CollectRecordStarts(d);
        var results = new List<YrrgAccessory>();
        results.AddRange(ScanSwitches(d, omap, rawInner, panels, recordStarts, warnings));
        results.AddRange(ScanFeedback(d, omap, rawInner, panels, recordStarts, warnings));
        return results;
    }

    /// <summary>
    /// Every structurally valid <c>AA 01</c> record start in the decompressed stream:
    /// positions that carry either the switch-record header
    /// (<see cref="IsSwitchRecordHeader"/>) or the feedback-record header
    /// (<see cref="IsFeedbackRecordHeader"/>). Sorted ascending; empty when the bytes
    /// contain no Connection/Feedback records.
    /// </summary>
    internal static List<int> CollectRecordStarts(byte[] d)
    {
        var starts = new List<int>();
        var q0 = 0;
        while (true)
        {
            var q = IndexOf(d, Aa01, q0);
            if (q < 0)
            {
                break;
            }
            // Advance one byte, not past the whole record, so overlapping AA 01 runs inside a
            // record are still tried as starts.
            q0 = q + 1;
            // Switch-family shape first, then the feedback shape.
            if (IsSwitchRecordHeader(d, q))
            {
                starts.Add(q);
            }
            else if (IsFeedbackRecordHeader(d, q))
            {
                starts.Add(q);
            }
        }

        return starts;
    }

    /// <summary>
    /// The switch-record-start shape: aa 01 at +12, +14 and +16; 00 00 01 at +26..+28;
    /// nine zero bytes at +29..+37; kind word 1 or 12 at +38.
    /// </summary>
    private static bool IsSwitchRecordHeader(byte[] d, int q0)
    {
        // The switch header reads up to +40 (the sub byte sits one past the kind word), so q0+41
        // must lie inside the stream.
        if (q0 + 41 >= d.Length)
            return false;
        if (d[q0 + 12] != 0xAA || d[q0 + 13] != 0x01 || d[q0 + 14] != 0xAA
            || d[q0 + 15] != 0x01 || d[q0 + 16] != 0xAA || d[q0 + 17] != 0x01)
            return false;
        if (d[q0 + 26] != 0x00 || d[q0 + 27] != 0x00 || d[q0 + 28] != 0x01)
            return false;
        if (!AllZero(d, q0 + 29, 9))
            return false;
        var word = U16(d, q0 + 38);
        return word == 0x01 || word == 0x0C;
    }

    /// <summary>
    /// The feedback-record-start shape: aa 01 at +12 and +14; 00 00 01 at +24..+26;
    /// nine zero bytes at +27..+35; kind word 0x0F at +36 and sub byte 0x0E at +38.
    /// </summary>
    private static bool IsFeedbackRecordHeader(byte[] d, int q0)
    {
        // The feedback header reads up to the sub byte at +38, so q0+39 must lie inside the
        // stream.
        if (q0 + 39 >= d.Length)
            return false;
        if (d[q0 + 12] != 0xAA || d[q0 + 13] != 0x01 || d[q0 + 14] != 0xAA || d[q0 + 15] != 0x01)
            return false;
        if (d[q0 + 24] != 0x00 || d[q0 + 25] != 0x00 || d[q0 + 26] != 0x01)
            return false;
        if (!AllZero(d, q0 + 27, 9))
            return false;
        return U16(d, q0 + 36) == 0x0F && d[q0 + 38] == 0x0E;
    }

    /// <summary>
    /// Exclusive RAW-byte upper bound for a cell candidate of the record starting at
    /// decompressed <paramref name="q0"/>: the raw offset of the first record start
    /// STRICTLY after q0 (<paramref name="recordStarts"/> sorted ascending), or the raw
    /// stream length when there is none or its offset cannot be mapped.
    /// </summary>
    private static int NextRecordRawBound(
        List<int> recordStarts, int[] omap, int rawLength, int q0)
    {
        // First start greater than q0; duplicates of q0 are skipped by the loop below.
        var lo = recordStarts.BinarySearch(q0);
        // BinarySearch returns the index of q0 when present, else the complement of the insertion
        // point; either way i lands on the first candidate after or at q0.
        var i = lo >= 0 ? lo + 1 : ~lo;
        while (i < recordStarts.Count && recordStarts[i] <= q0)
        {
            i++;
        }

        if (i >= recordStarts.Count)
        {
            // No record start after q0: the candidate is bounded by the end of the stream.
            return rawLength;
        }

        var candidate = recordStarts[i];
        // A start outside the offset map cannot be translated to raw bytes, so the window falls
        // back to the end of the raw stream.
        if (candidate < 0 || candidate >= omap.Length)
        {
            return rawLength;
        }

        return omap[candidate];
    }

    /// <summary>
    /// Panel titles are <c>AA 01</c> followed by [len] and 1..8 characters of
    /// [A-Z0-9 -] (at least one letter), with an <c>aa 01 00 00 00 00</c> tail within
    /// 14 bytes after a 4-byte gap; only titles before the first
    /// <c>CSwitchboardUserItem</c> count, each name once, sorted by offset.
    /// </summary>
    internal static List<(string Name, int Offset)> DetectPanels(byte[] d)
    {
        // Titles are only searched before this marker; with no marker the whole stream is
        // searched.
        var firstTrain = IndexOf(d, Encoding.ASCII.GetBytes("CSwitchboardUserItem"), 0);
        if (firstTrain < 0)
        {
            firstTrain = d.Length;
        }

        var panels = new List<(string Name, int Offset)>();
        var seen = new HashSet<string>();
        var from = 0;
        while (true)
        {
            var p = IndexOf(d, Aa01, from);
            if (p < 0 || p >= firstTrain)
            {
                break;
            }

            // Step one byte so a rejected candidate cannot hide a title that starts inside it.
            from = p + 1;
            if (p + 3 >= d.Length)
            {
                break;
            }

            int n = d[p + 2];
            if (n < 1 || n > 8)
            {
                continue;
            }

            // Needs room for the name, the 4-byte gap and the 6-byte tail pattern before any byte
            // is read.
            if (p + 3 + n + 4 + 6 > d.Length)
            {
                continue;
            }

            bool nameOk = true;
            var hasLetter = false;
            for (var i = 0; i < n; i++)
            {
                var c = d[p + 3 + i];
                var isUpper = c is >= (byte)'A' and <= (byte)'Z';
                var isDigit = c is >= (byte)'0' and <= (byte)'9';
                if (isUpper) hasLetter = true;
                if (!(isUpper || isDigit || c == (byte)'-' || c == (byte)' '))
                {
                    nameOk = false;
                    break;
                }
            }

            if (!nameOk || !hasLetter)
            {
                continue;
            }

            var tailStart = p + 3 + n + 4;
            if (IndexOfWithin(d, new byte[] { 0xAA, 0x01, 0x00, 0x00, 0x00, 0x00 }, tailStart, 14) < 0)
            {
                continue;
            }

            var name = Encoding.ASCII.GetString(d, p + 3, n);
            // A repeated title keeps its first offset; later copies are ignored.
            if (seen.Add(name))
            {
                panels.Add((name, p));
            }
        }

        // Already in offset order from the forward scan; sorting keeps PanelOf's early break valid
        // if the collection order ever changes.
        panels.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        return panels;
    }

    /// <summary>Panel owning a decompressed offset = the last panel title at or before
    /// it (panels are sorted by offset).</summary>
    private static string? PanelOf(List<(string Name, int Offset)> panels, int dec)
    {
        string? owner = null;
        foreach (var panel in panels)
        {
            // Offsets before the first title have no owner and yield null.
            if (dec < panel.Offset)
            {
                break;
            }

            owner = panel.Name;
        }

        return owner;
    }

    /// <summary>
    /// Streaming scan: every <c>AA 01</c> with the switch-record header signature.
    /// </summary>
    private static IEnumerable<YrrgAccessory> ScanSwitches(
        byte[] d,
        int[] omap,
        byte[] raw,
        List<(string Name, int Offset)> panels,
        List<int> recordStarts,
        ICollection<string>? warnings)
    {
        var i = 0;
        while (true)
        {
            var q = IndexOf(d, Aa01, i);
            if (q < 0)
            {
                break;
            }

            i = q + 1;
            // Hitting the length guard ends the scan, since every later AA 01 is nearer the end
            // and fails it too.
            if (q + 41 >= d.Length)
            {
                break;
            }

            // Header signature at q0: aa 01 at +12/+14/+16, 00 00 01 at +26, 9 zero bytes at +29.
            if (d[q + 12] != 0xAA || d[q + 13] != 0x01 || d[q + 14] != 0xAA || d[q + 15] != 0x01
                || d[q + 16] != 0xAA || d[q + 17] != 0x01
                || d[q + 26] != 0x00 || d[q + 27] != 0x00 || d[q + 28] != 0x01
                || !AllZero(d, q + 29, 9))
            {
                continue;
            }

            var word = U16(d, q + 38);
            var sub = d[q + 40];

            YrrgAccessoryKind kind;
            TurnoutHand? hand = null;
            if (word == 0x01 && sub == 0x02)
            {
                kind = YrrgAccessoryKind.Turnout;
                hand = TurnoutHand.Left;
            }
            else if (word == 0x01 && sub == 0x03)
            {
                kind = YrrgAccessoryKind.Turnout;
                hand = TurnoutHand.Right;
            }
            else if (word == 0x0C && sub == 0x0D)
            {
                kind = YrrgAccessoryKind.Toggle;
            }
            else
            {
                warnings?.Add(
                    $"RleAccessoryAddresses: skipped unvalidated ConnectionSwitch shape " +
                    $"kind={word} sub={sub} at raw offset 0x{omap[q]:X} (decompressed 0x{q:X}) — " +
                    "shape not validated by the spike, not guessed");
                continue;
            }

            // Name search starts at +43, past the kind word at +38 and the sub byte at +40.
            var nameTerm = NameTerm(d, q, 38, false, out var name);
            if (nameTerm < 0)
            {
                warnings?.Add(
                    $"RleAccessoryAddresses: skipped ConnectionSwitch kind={word} sub={sub} " +
                    $"at raw offset 0x{omap[q]:X} (decompressed 0x{q:X}) — name terminator not found");
                continue;
            }

            // The value node sits 72 bytes after the name terminator; switches without the 0x64
            // marker there are skipped, not guessed.
            var v = nameTerm + 72;
            if (v >= d.Length || d[v] != 0x64)
            {
                warnings?.Add(
                    $"RleAccessoryAddresses: skipped ConnectionSwitch kind={word} sub={sub} " +
                    $"at raw offset 0x{omap[q]:X} (decompressed 0x{q:X}) — value marker 0x64 not found");
                continue;
            }

            var flags = U32(d, q + 8);
            var rawBound = NextRecordRawBound(recordStarts, omap, raw.Length, q);
            // Switches pass anchorAuthoritative = true, so a raw e7-0a-00 anchor overrides the
            // inline cell.
            var cell = CellResolve(d, omap, raw, v, rawBound, true, warnings, omap[q], q);
            // The 4 bytes just before the terminator; 0 when the terminator is too close to the
            // stream start to read them.
            var uidDelta = nameTerm >= 4 ? (int)U32(d, nameTerm - 4) : 0;
            var inputs = v + 47 < d.Length ? d[v + 47] : (byte?)null;
            // Needs v+49 and v+50 inside the stream, hence the inclusive v + 51 bound.
            var switchMs = v + 51 <= d.Length ? (int?)U16(d, v + 49) : null;

            yield return new YrrgAccessory
            {
                Kind = kind,
                Hand = hand,
                HasCell = cell is not null,
                Panel = cell is not null ? PanelOf(panels, q) : null,
                Col = cell?.Col ?? -1,
                Row = cell?.Row ?? -1,
                Address = (int)U32(d, q + 4),                // ConnectionSwitch value: raw switch address
                SystemIndex = U16(d, q + 2),
                Flags = flags,
                IsWithoutConnection = flags == 1,
                Name = name,
                Uid = (uint)uidDelta,
                SwitchTimeMs = switchMs,
                DirectionMask = inputs,
            };
        }
    }

    /// <summary>
    /// Decompressed-stream scan for FeedbackContact records (kind word 0x0F, sub byte
    /// 0x0E), advancing one byte past every <c>AA 01</c>.
    /// </summary>
    private static IEnumerable<YrrgAccessory> ScanFeedback(
        byte[] d,
        int[] omap,
        byte[] raw,
        List<(string Name, int Offset)> panels,
        List<int> recordStarts,
        ICollection<string>? warnings)
    {
        var i = 0;
        while (true)
        {
            var q = IndexOf(d, Aa01, i);
            if (q < 0)
            {
                break;
            }

            i = q + 1;
            // As with switches, the first AA 01 too close to the end stops the scan for good.
            if (q + 39 >= d.Length)
            {
                break;
            }

            // Feedback-family header: aa 01 at +12/+14; +24/+25/+26 = 00 00 01;
            // 9 zero bytes at +27; kind word at +36, sub byte at +38.
            if (d[q + 12] != 0xAA || d[q + 13] != 0x01 || d[q + 14] != 0xAA || d[q + 15] != 0x01
                || d[q + 24] != 0x00 || d[q + 25] != 0x00 || d[q + 26] != 0x01
                || !AllZero(d, q + 27, 9))
            {
                continue;
            }

            var kindWord = U16(d, q + 36);
            var subByte = d[q + 38];
            if (kindWord != 0x0F || subByte != 0x0E)
            {
                warnings?.Add(
                    $"RleAccessoryAddresses: skipped unvalidated FeedbackContact-family shape " +
                    $"kind={kindWord} sub={subByte} at raw offset 0x{omap[q]:X} " +
                    $"(decompressed 0x{q:X}) — shape not validated by the spike, not guessed");
                continue;
            }

            var value = U32(d, q + 4);
            // This check must come before DecodeFeedback, which throws on 0.
            if (value == 0)
            {
                // "No feedback address encoded": the General-Input formula below
                // would underflow (value - 1 on a u32).
                warnings?.Add(
                    $"RleAccessoryAddresses: skipped FeedbackContact with stored value 0 " +
                    $"(no feedback address encoded) at raw offset 0x{omap[q]:X} " +
                    $"(decompressed 0x{q:X})");
                continue;
            }

            // Unlike switches, a missing name or value node does not skip the contact; it is still
            // returned, with no cell.
            var nameTerm = NameTerm(d, q, 36, true, out var name);

            (int Col, int Row)? cell = null;
            if (nameTerm >= 0)
            {
                var v = nameTerm + 72;
                if (v < d.Length && d[v] == 0x64)
                {
                    var rawBound = NextRecordRawBound(recordStarts, omap, raw.Length, q);
                    // Feedback passes anchorAuthoritative = false, so the inline cell is taken
                    // first when it is in range.
                    cell = CellResolve(d, omap, raw, v, rawBound, false, warnings, omap[q], q);
                }
            }

            var (address, input, mode) = DecodeFeedback(value);
            var flags = U32(d, q + 8);
            var uidDelta = nameTerm >= 4 ? (int)U32(d, nameTerm - 4) : 0;

            yield return new YrrgAccessory
            {
                Kind = YrrgAccessoryKind.Contact,
                HasCell = cell is not null,
                Panel = cell is not null ? PanelOf(panels, q) : null,
                Col = cell?.Col ?? -1,
                Row = cell?.Row ?? -1,
                Address = address,
                Input = input,
                SystemIndex = U16(d, q + 2),
                Flags = flags,
                IsWithoutConnection = flags == 1,
                FeedbackMode = mode,
                Name = name,
                Uid = (uint)uidDelta,
            };
        }
    }

    /// <summary>
    /// Decodes a raw 4-byte feedback value:
    /// - 1..=500000 → General-Input: (addr, ch) with addr = (value-1)/16+1,
    ///   ch = ((value-1) % 16) + 1. Value 48 → (addr 3, ch 1).
    /// - ≥ 500001 → PlainNumber: wire = value - 500000.
    /// Value 0 encodes no address and is rejected.
    /// </summary>
    internal static (int Address, int? Input, FeedbackAddressMode Mode) DecodeFeedback(uint value)
    {
        if (value == 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "Feedback value 0 encodes no address; decoding it would underflow the General-Input formula.");
        }

        if (value >= 500001)
        {
            // Example: 500001 gives wire address 1; 500000 itself stays General-Input (address
            // 31250, channel 16).
            return ((int)(value - 500000), null, FeedbackAddressMode.PlainNumber);
        }

        // Example: 48 gives (47 / 16) + 1 = 3 and (47 % 16) + 1 = 16... rather 47 % 16 = 15, so
        // channel 16; 33 gives address 3, channel 1.
        var address = (int)((value - 1) / 16) + 1;
        var input = (int)((value - 1) % 16) + 1;
        return (address, input, FeedbackAddressMode.GeneralInput);
    }

    /// <summary>
    /// Finds the name run <c>01 &lt;len&gt; &lt;printable ASCII&gt;</c> (len ≤ 64) starting
    /// at q0+kindOff+5 and scanning up to q0+320. The terminator sits 4 bytes after the
    /// name and must be FF (<paramref name="singleFf"/>) or FF FF. Returns the terminator
    /// offset and the name (null for an empty name), or -1 if no name is found.
    /// </summary>
    private static int NameTerm(byte[] d, int q0, int kindOff, bool singleFf, out string? name)
    {
        name = null;
        var nameStart = q0 + kindOff + 5;

        const int maxScan = 320;
        // Keeps p + 1 readable for the length byte and leaves room for the terminator check.
        var limit = Math.Min(q0 + maxScan, d.Length - 6);
        for (var p = nameStart; p < limit; p++)
        {
            if (d[p] != 0x01)
            {
                continue;
            }

            var len = (int)d[p + 1];
            if (len > 64)
            {
                continue;
            }

            // Ensures term and term + 1 are inside the stream before they are read.
            if (p + 2 + len + 6 > d.Length)
            {
                continue;
            }

            var asciiOk = true;
            for (var i = 0; i < len; i++)
            {
                var b = d[p + 2 + i];
                if (b < 0x20 || b > 0x7E)
                {
                    asciiOk = false;
                    break;
                }
            }

            if (!asciiOk)
            {
                continue;
            }

            var term = p + 2 + len + 4;
            // Feedback names end in a single FF; switch names need FF FF.
            if (singleFf ? d[term] != 0xFF : d[term] != 0xFF || d[term + 1] != 0xFF)
            {
                continue;
            }

            // A zero-length run is accepted as a match but yields a null name.
            name = len > 0 ? Encoding.ASCII.GetString(d, p + 2, len) : null;
            return term;
        }

        return -1;
    }

    /// <summary>
    /// Cell resolution. The inline cell is the u16 pair at v+80/v+82 when both are within
    /// <see cref="MaxCell"/>.
    /// - Not anchor-authoritative (feedback): inline first, then the raw e7-0a-00
    ///   anchor, then the raw e7-15-00 anchor.
    /// - Anchor-authoritative (switches): the raw e7-0a-00 anchor wins; a conflicting
    ///   inline value gets a warning. Without an anchor the inline cell is used with an
    ///   "unconfirmed" warning, else the e7-15-00 anchor.
    /// Raw anchors are searched from the raw offset of v up to <paramref name="rawBound"/>.
    /// </summary>
    internal static (int Col, int Row)? CellResolve(
        byte[] d, int[] omap, byte[] raw, int v, int rawBound, bool anchorAuthoritative,
        ICollection<string>? warnings, int recRawOff, int decRecOff)
    {
        (int Col, int Row)? inline = null;
        // Both inline u16 values are read only if v+80..v+83 lie inside the decompressed stream.
        if (v + 84 <= d.Length)
        {
            var c = U16(d, v + 80);
            var s = U16(d, v + 82);
            if (c <= MaxCell && s <= MaxCell)
            {
                inline = (c, s);
            }
        }

        // Anchors are searched in the raw bytes, starting at the raw position mapped from the
        // value node.
        var rawOff = omap[v];

        if (!anchorAuthoritative)
        {
            return inline
                ?? RawCellInRange(raw, rawOff, rawBound, E70A00)
                ?? RawCellInRange(raw, rawOff, rawBound, E71500);
        }

        var anchorCell = RawCellInRange(raw, rawOff, rawBound, E70A00);
        if (anchorCell is not null)
        {
            var anchored = anchorCell.Value;
            // A conflict is reported but never changes the result: the anchor is returned either
            // way.
            if (inline is { } inline0 && (inline0.Col != anchored.Col || inline0.Row != anchored.Row))
            {
                warnings?.Add(
                    $"RleAccessoryAddresses: inline cell ({inline0.Col},{inline0.Row}) disagrees with the " +
                    $"e7-0a-00 structural anchor ({anchored.Col},{anchored.Row}) at raw offset 0x{recRawOff:X} " +
                    $"(decompressed 0x{decRecOff:X}) — using the anchor (link-shifted field bytes)");
            }

            return anchored;
        }

        if (inline is not null)
        {
            warnings?.Add(
                $"RleAccessoryAddresses: cell ({inline.Value.Col},{inline.Value.Row}) is unconfirmed by an e7-0a-00 " +
                $"anchor within the record window at raw offset 0x{recRawOff:X} (decompressed 0x{decRecOff:X})");
            return inline;
        }

        // With neither an e7-0a-00 anchor nor an inline cell, the e7-15-00 anchor is the last
        // resort; it may also yield null.
        return RawCellInRange(raw, rawOff, rawBound, E71500);
    }

    private static (int Col, int Row)? RawCellInRange(
        byte[] raw, int rawOff, int rawBound, byte[] marker)
    {
        var c = RawCell(raw, rawOff, rawBound, marker);
        if (c is null || c.Value.Col > MaxCell || c.Value.Row > MaxCell)
        {
            return null;
        }

        return c;
    }

    /// <summary>Anchor scan bounded to the candidate's own record window: from
    /// <paramref name="rawOff"/> up to the next record's RAW boundary (and 7 bytes
    /// before the end of the stream). Never the whole rest of the file.</summary>
    private static (int Col, int Row)? RawCell(
        byte[] raw, int rawOff, int rawBound, byte[] marker)
    {
        if (rawOff < 0 || rawOff >= raw.Length)
        {
            return null;
        }

        // Leave room for the 3-byte marker and the two u16 values after it.
        var limit = Math.Min(rawBound, raw.Length - 7);
        if (limit <= rawOff)
        {
            return null;
        }

        var span = raw.AsSpan(rawOff, limit - rawOff);
        var rel = span.IndexOf(marker);
        if (rel < 0)
        {
            return null;
        }

        var abs = rawOff + rel;
        // Little-endian u16 column then row, read from right after the 3-byte marker.
        return (raw[abs + 3] | (raw[abs + 4] << 8), raw[abs + 5] | (raw[abs + 6] << 8));
    }

    private static ushort U16(byte[] b, int p) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p));
    private static uint U32(byte[] b, int p) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));

    private static bool AllZero(byte[] b, int start, int count)
    {
        for (var i = 0; i < count; i++)
        {
            if (b[start + i] != 0)
            {
                return false;
            }
        }

        return true;
    }

    private static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        if (from < 0)
        {
            from = 0;
        }

        if (from >= haystack.Length)
        {
            return -1;
        }

        var rel = haystack.AsSpan(from).IndexOf(needle);
        return rel >= 0 ? from + rel : -1;
    }

    private static int IndexOfWithin(byte[] haystack, byte[] needle, int from, int span)
    {
        if (from < 0 || from >= haystack.Length)
        {
            return -1;
        }

        var end = Math.Min(from + span, haystack.Length);
        if (end <= from)
        {
            return -1;
        }

        var rel = haystack.AsSpan(from, end - from).IndexOf(needle);
        return rel >= 0 ? from + rel : -1;
    }
}

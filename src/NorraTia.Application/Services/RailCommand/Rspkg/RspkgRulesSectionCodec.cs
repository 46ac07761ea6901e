/*
 * Serializes a rules section to a flat little-endian byte layout and parses it back. Encode writes
 * a fixed header, then each rule followed by its overrides, with each string stored as a UTF-8
 * byte-length prefix plus its bytes. Decode reads the same fields in the same order, so a field
 * added or moved must change both methods together. Decode rejects a wrong magic value, counts
 * over one million and strings over one mebibyte with InvalidDataException before allocating for
 * them.
 */
using System.IO;
using System.Text;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

/// <summary>
/// The little-endian `rule` section codec. Pure byte work. Wire shape:
/// `magic(u32 "RSRL") | ruleSchemaVersion(u16) | ruleEngineMinVersion(u16) | generatedAt(i64
/// ms UTC) | count(u32) | count × ( ruleId(cstr) | actionType(cstr) | overrideCount(u32) |
/// overrideCount × ( id(cstr) | sessionType | layoutId | divisionId | subdivisionId |
/// districtId | cellId | elementInstanceId | elementClass | hasExpression(u8) |
/// [overrideExpression(cstr)] | isDisabled(u8) | effectiveFrom(cstr) | effectiveTo(cstr) ) )`.
/// </summary>
public static class RspkgRulesSectionCodec
{
    private const uint RuleSectionMagic = 0x4C525352u;

    /// <summary>Hostile-input guard (the native cap).</summary>
    private const uint MaxStringBytes = 1024u * 1024u;

    /// <summary>Hostile-input guard (the native count caps).</summary>
    private const uint MaxCount = 1000000u;

    /// <summary>Encodes the rules section to its canonical bytes.</summary>
    public static byte[] Encode(RspkgRulesSection section)
    {
        ArgumentNullException.ThrowIfNull(section);

        using var ms = new MemoryStream();
        // WriteString does its own UTF-8 encoding and writes raw bytes, so strings never go
        // through the writer's length-prefixed string path.
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true);
        w.Write(RuleSectionMagic);
        w.Write((ushort)section.SchemaVersion);
        w.Write((ushort)section.RuleEngineMinVersion);
        // Kind is reset to Unspecified and paired with a zero offset, so the clock value is taken
        // as UTC as it stands, whatever its Kind, and a Local value is not converted. Example:
        // 1970-01-01 00:00:01.5 becomes 1500.
        w.Write(new DateTimeOffset(DateTime.SpecifyKind(section.GeneratedAt, DateTimeKind.Unspecified), TimeSpan.Zero).ToUnixTimeMilliseconds());
        w.Write((uint)section.Rules.Count);
        foreach (var rule in section.Rules)
        {
            WriteString(w, rule.RuleId);
            WriteString(w, rule.ActionType);
            w.Write((uint)rule.Overrides.Count);
            foreach (var ov in rule.Overrides)
            {
                WriteString(w, ov.Id);
                WriteString(w, ov.SessionType);
                WriteString(w, ov.LayoutId);
                WriteString(w, ov.DivisionId);
                WriteString(w, ov.SubdivisionId);
                WriteString(w, ov.DistrictId);
                WriteString(w, ov.CellId);
                WriteString(w, ov.ElementInstanceId);
                WriteString(w, ov.ElementClass);
                // The flag byte decides whether an expression string follows. When it is false
                // nothing is written for the expression, so an OverrideExpression set on a
                // non-parameter override is dropped.
                w.Write((byte)(ov.HasExpression ? 1 : 0));
                if (ov.HasExpression)
                {
                    WriteString(w, ov.OverrideExpression);
                }
                w.Write((byte)(ov.IsDisabled ? 1 : 0));
                WriteString(w, ov.EffectiveFrom);
                WriteString(w, ov.EffectiveTo);
            }
        }

        // Flush pushes anything the writer still holds into the stream before ToArray copies it
        // out.
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>Decodes one rules section; malformed input throws InvalidDataException.</summary>
    public static RspkgRulesSection Decode(ReadOnlySpan<byte> payload)
    {
        // MemoryStream needs an array, so the span is copied once. The copy is opened read-only.
        using var ms = new MemoryStream(payload.ToArray(), writable: false);
        using var r = new BinaryReader(ms, System.Text.Encoding.UTF8, leaveOpen: true);

        var magic = r.ReadUInt32();
        if (magic != RuleSectionMagic)
        {
            throw new InvalidDataException(
                $"Rules section magic mismatch (got 0x{magic:X8}, expected 0x{RuleSectionMagic:X8}).");
        }

        var schemaVersion = (int)r.ReadUInt16();
        var ruleEngineMinVersion = (int)r.ReadUInt16();
        // Milliseconds since the Unix epoch come back with Kind Utc. A GeneratedAt with Kind Local
        // therefore returns tagged as UTC at the same clock time.
        var generatedAt = DateTimeOffset.FromUnixTimeMilliseconds(r.ReadInt64()).UtcDateTime;
        var ruleCount = ReadCount(r);
        // Capacity comes from the capped count, so the int cast can't go negative and a header can
        // reserve at most one million slots.
        var rules = new List<RspkgRule>((int)ruleCount);
        for (uint i = 0; i < ruleCount; i++)
        {
            var ruleId = ReadString(r);
            var actionType = ReadString(r);
            var overrideCount = ReadCount(r);
            var overrides = new List<RspkgRuleOverride>((int)overrideCount);
            for (uint j = 0; j < overrideCount; j++)
            {
                var id = ReadString(r);
                var sessionType = ReadString(r);
                var layoutId = ReadString(r);
                var divisionId = ReadString(r);
                var subdivisionId = ReadString(r);
                var districtId = ReadString(r);
                var cellId = ReadString(r);
                var elementInstanceId = ReadString(r);
                var elementClass = ReadString(r);
                var hasExpression = r.ReadByte() != 0;
                // Mirrors Encode: with a zero flag byte no string is present and the field stays
                // empty.
                var overrideExpression = hasExpression ? ReadString(r) : string.Empty;
                var isDisabled = r.ReadByte() != 0;
                var effectiveFrom = ReadString(r);
                var effectiveTo = ReadString(r);
                overrides.Add(new RspkgRuleOverride
                {
                    Id = id,
                    SessionType = sessionType,
                    LayoutId = layoutId,
                    DivisionId = divisionId,
                    SubdivisionId = subdivisionId,
                    DistrictId = districtId,
                    CellId = cellId,
                    ElementInstanceId = elementInstanceId,
                    ElementClass = elementClass,
                    HasExpression = hasExpression,
                    OverrideExpression = overrideExpression,
                    IsDisabled = isDisabled,
                    EffectiveFrom = effectiveFrom,
                    EffectiveTo = effectiveTo,
                });
            }

            rules.Add(new RspkgRule(ruleId, actionType, overrides));
        }

        return new RspkgRulesSection(schemaVersion, ruleEngineMinVersion, generatedAt, rules);
    }

    private static void WriteString(BinaryWriter w, string value)
    {
        // Null and empty both become a zero length, so a null string decodes as empty. The prefix
        // counts UTF-8 bytes, not chars: "é" writes length 2.
        var bytes = string.IsNullOrEmpty(value) ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(value);
        w.Write((uint)bytes.Length);
        if (bytes.Length > 0)
        {
            w.Write(bytes);
        }
    }

    private static string ReadString(BinaryReader r)
    {
        var len = r.ReadUInt32();
        // Checked before reading, so a huge prefix can't force a large allocation. It also keeps
        // the int cast below in range.
        if (len > MaxStringBytes)
        {
            throw new InvalidDataException($"Rules-section string length {len} exceeds the {MaxStringBytes}-byte cap.");
        }

        if (len == 0u)
        {
            return string.Empty;
        }

        // ReadBytes returns fewer bytes instead of throwing when the stream ends early, so this
        // length check is what catches a cut-off string.
        var bytes = r.ReadBytes((int)len);
        if (bytes.Length != (int)len)
        {
            throw new InvalidDataException("Rules section is truncated while reading a string.");
        }

        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    private static uint ReadCount(BinaryReader r)
    {
        var count = r.ReadUInt32();
        // Both rule and override counts pass through here. Exactly 1,000,000 is accepted.
        if (count > MaxCount)
        {
            throw new InvalidDataException($"Rules-section count {count} exceeds the {MaxCount} cap.");
        }

        return count;
    }
}

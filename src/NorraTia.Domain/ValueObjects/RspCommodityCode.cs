/*
 * Holds a validated commodity code as its digits with the dots removed, plus a level taken from
 * the dotted shape and the category number from the first two digits. TryParse is the only path
 * that builds a non-default instance, and Parse and IsValid wrap it. Hierarchy checks compare the
 * stored digit strings by prefix, and equality and hashing read only those digits. A default
 * instance has null digits, and the members that read them check for null.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.ValueObjects;

public readonly struct RspCommodityCode : IEquatable<RspCommodityCode>
{
    /// <summary>
    /// Digits only, without dots; for example "12.345.67" is stored as "1234567".
    /// </summary>
    private readonly string _digits;

    public RspCodeLevel Level { get; }

    public int Category { get; }

    private RspCommodityCode(string digits, RspCodeLevel level, int category)
    {
        _digits = digits;
        Level = level;
        Category = category;
    }

    public bool IsLeaf => Level == RspCodeLevel.Commodity;

    /// <summary>
    /// Category is parsed from two digits, so it is 0 to 99; a default instance has 0 and counts as
    /// official.
    /// </summary>
    public bool IsOfficial => Category <= 89;

    public bool IsUserDefined => Category >= 90;

    public string CategoryCode => _digits?[..2] ?? string.Empty;

    public static bool IsValid(string value) => TryParse(value, out _);

    public static RspCommodityCode Parse(string value) =>
        TryParse(value, out var code)
            ? code
            : throw new FormatException($"'{value}' is not a valid RSP commodity code (expected CC, CC.S, CC.SS, CC.SSS, or CC.SSS.VV).");

    public static bool TryParse(string value, out RspCommodityCode code)
    {
        code = default;
        if (string.IsNullOrWhiteSpace(value)) return false;

        // Trimming first lets outer whitespace through, while inner spaces fail the digit check
        // below.
        var segments = value.Trim().Split('.');
        string digits;
        RspCodeLevel level;

        switch (segments.Length)
        {
            case 1:
                if (segments[0].Length != 2) return false;
                digits = segments[0];
                level = RspCodeLevel.Category;
                break;
            case 2:
                if (segments[0].Length != 2) return false;
                // The length of the second segment alone picks the level; for example "12.345"
                // becomes Product.
                level = segments[1].Length switch
                {
                    1 => RspCodeLevel.Group,
                    2 => RspCodeLevel.Class,
                    3 => RspCodeLevel.Product,
                    _ => 0
                };
                if (level == 0) return false;
                digits = segments[0] + segments[1];
                break;
            case 3:
                if (segments[0].Length != 2 || segments[1].Length != 3 || segments[2].Length != 2) return false;
                digits = segments[0] + segments[1] + segments[2];
                level = RspCodeLevel.Commodity;
                break;
            default:
                return false;
        }

        // Lengths are checked first and characters only here, so "1a.234" passes the shape checks
        // and fails at this point.
        foreach (var ch in digits)
        {
            if (!char.IsAsciiDigit(ch)) return false;
        }

        // The first two characters are known ASCII digits, so this parse cannot fail; "07" gives
        // category 7.
        code = new RspCommodityCode(digits, level, int.Parse(digits.AsSpan(0, 2)));
        return true;
    }

    /// <summary>
    /// A plain prefix on the digits means "12.345.67" rolls up under "12.345", "12.3" and "12", and
    /// also under itself.
    /// </summary>
    public bool RollsUpUnder(RspCommodityCode ancestor) =>
        _digits is not null && ancestor._digits is not null &&
        _digits.StartsWith(ancestor._digits, StringComparison.Ordinal);

    public bool Covers(RspCommodityCode descendant) => descendant.RollsUpUnder(this);

    public override string ToString() => _digits switch
    {
        null => string.Empty,
        _ => Level switch
        {
            RspCodeLevel.Category => _digits,
            RspCodeLevel.Group => _digits[..2] + "." + _digits[2..],
            RspCodeLevel.Class => _digits[..2] + "." + _digits[2..],
            RspCodeLevel.Product => _digits[..2] + "." + _digits[2..],
            RspCodeLevel.Commodity => $"{_digits[..2]}.{_digits[2..5]}.{_digits[5..]}",
            _ => _digits
        }
    };

    /// <summary>
    /// Level is left out of the comparison because each level has its own digit count (2, 3, 4, 5
    /// or 7), so equal digits imply equal levels.
    /// </summary>
    public bool Equals(RspCommodityCode other) =>
        string.Equals(_digits, other._digits, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is RspCommodityCode other && Equals(other);

    public override int GetHashCode() => _digits?.GetHashCode(StringComparison.Ordinal) ?? 0;
    public static bool operator ==(RspCommodityCode a, RspCommodityCode b) => a.Equals(b);
    public static bool operator !=(RspCommodityCode a, RspCommodityCode b) => !a.Equals(b);
}

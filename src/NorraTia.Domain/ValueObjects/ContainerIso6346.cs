namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// ISO 6346 — "Freight containers: Coding, identification and marking".
///
/// Standard shipping-container identifiers are 11 chars: 3 uppercase owner
/// code + 1 literal 'U' + 6 digit serial + 1 check digit. The check digit
/// gives a cheap, deterministic confirmation that a read identifier is plausible.
///
/// Algorithm (per ISO 6346):
///   Map each of the first 10 chars to a numeric value:
///     digit d ↦ d (0-9)
///     letter A-Z ↦ 10,12,13,14,15,16,17,18,19,20,21,23,24,25,26,27,28,29,
///                  30,31,32,34,35,36,37,38 (excludes 11, 22 and 33 — multiples
///                  of 11).
///   checksum = Σ value_i · 2^i (i = 0..9)
///   check    = (checksum mod 11) mod 10
/// </summary>
public static class ContainerIso6346
{
    /// <summary>
    /// Returns true when the string is a 11-char string whose last char
    /// exactly matches the recomputed ISO 6346 check digit for the first
    /// 10 chars. Length/charset are checked first — a wrong length or a
    /// non-letter/digit char fails without computing the checksum.
    /// </summary>
    public static bool IsValid(string? value)
    {
        // Null, empty or blank input returns false rather than throwing.
        if (string.IsNullOrWhiteSpace(value)) return false;
        // The length is fixed at 11 before any indexing, so value[10] below is always in range.
        if (value.Length != 11) return false;

        // First 3 chars: owner code — uppercase letters only.
        for (var i = 0; i < 3; i++)
            if (!char.IsAsciiLetterUpper(value[i])) return false;

        // 4th char: literal 'U'.
        if (value[3] != 'U') return false;

        // Next 6 chars: serial number — digits only.
        for (var i = 4; i < 10; i++)
            if (!char.IsAsciiDigit(value[i])) return false;

        // Last char: check digit — single digit.
        if (!char.IsAsciiDigit(value[10])) return false;

        // value[10] - '0' turns the check char into 0-9. A remainder of 10 maps to check digit 0.
        return ComputeCheckDigit(value.AsSpan(0, 10)) == value[10] - '0';
    }

    /// <summary>
    /// Computes the ISO 6346 check digit for the leading 10 chars.
    /// Throws ArgumentException if the span isn't exactly 10 chars or
    /// contains a character outside the ISO 6346 alphabet.
    /// </summary>
    public static int ComputeCheckDigit(ReadOnlySpan<char> first10)
    {
        if (first10.Length != 10)
            throw new ArgumentException(
                "ISO 6346 check-digit input must be exactly 10 characters", nameof(first10));

        var checksum = 0;
        for (var i = 0; i < 10; i++)
        {
            var c = first10[i];
            int v;
            // Digits and letters are accepted at any position here, which is looser than the
            // layout IsValid enforces. Lowercase letters are not in LetterValues and throw.
            if (char.IsAsciiDigit(c)) v = c - '0';
            else if (LetterValues.TryGetValue(c, out v)) { }
            else
                throw new ArgumentException(
                    $"ISO 6346 input contains invalid character '{c}' at position {i}", nameof(first10));

            // v << i equals v·2^i. The maximum is 38·1023 = 38,874, which fits easily in an int.
            checksum += v << i;
        }
        // Example: "0000000001" gives 1·2^9 = 512; 512 mod 11 = 6, so the check digit is 6.
        return (checksum % 11) % 10;
    }

    private static readonly Dictionary<char, int> LetterValues = BuildLetterValues();

    private static Dictionary<char, int> BuildLetterValues()
    {
        // Skip multiples of 11.
        var d = new Dictionary<char, int>();
        // Starting at 10 makes A = 10. Skipping 11, 22 and 33 puts Z at 38.
        var v = 10;
        foreach (var c in "ABCDEFGHIJKLMNOPQRSTUVWXYZ")
        {
            while (v % 11 == 0) v++;
            d[c] = v;
            v++;
        }
        return d;
    }
}

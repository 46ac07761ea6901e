using System.Text.RegularExpressions;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Value object representing identifier format specifications for international rolling stock identification systems.
/// Contains patterns, examples, and descriptions for each supported numbering system.
/// </summary>
public class IdentifierFormat : ValueObject
{
    /// <summary>
    /// Gets the identification system this format applies to.
    /// </summary>
    public IdentificationSystem System { get; private init; }

    /// <summary>
    /// Gets the regex pattern for validating identifiers in this format.
    /// </summary>
    public string Pattern { get; private init; } = string.Empty;

    /// <summary>
    /// Gets an example identifier that matches this format.
    /// </summary>
    public string Example { get; private init; } = string.Empty;

    /// <summary>
    /// Gets a human-readable description of this format.
    /// </summary>
    public string Description { get; private init; } = string.Empty;

    /// <summary>
    /// Gets the countries or regions where this format is commonly used.
    /// </summary>
    public List<string> Countries { get; private init; } = new();

    // =========================================================================
    // FORMAT DEFINITIONS
    // =========================================================================

    /// <summary>
    /// AAR (Association of American Railroads) format.
    /// Used in North America (US, Canada, Mexico).
    /// Format: 2-4 letter road initials + 1-6 digit car number (+ optional X for private owners)
    /// Examples: CB&Q-9255, BNSF-12345, UP-4014, GATX-12345X
    /// </summary>
    public static readonly IdentifierFormat AAR = new()
    {
        System = IdentificationSystem.AAR,
        Pattern = @"^[A-Z]{2,4}X?\s*\d{1,6}$",
        Example = "CB&Q 9255, BNSF 1234, UP 4014, GATX 12345 (X=private owner)",
        Description = "Association of American Railroads reporting marks (2-4 letters + 1-6 digits)",
        Countries = new List<string> { "USA", "CAN", "MEX" }
    };

    /// <summary>
    /// UIC (International Union of Railways) format.
    /// Used in Europe (EU, UK, Switzerland, etc.).
    /// Format: 12-digit European Vehicle Number (EVN)
    /// Examples: 91-80-6101-001-4, DB-218-401-2
    /// </summary>
    public static readonly IdentifierFormat UIC = new()
    {
        System = IdentificationSystem.UIC,
        Pattern = @"^\d{2}\s?\d{2}\s?\d{4}\s?\d{3}-?\d$",
        Example = "91 80 6101 001-4 (12 digits), DB 218 401-2",
        Description = "European Vehicle Number (12 digits) + Vehicle Keeper Marking",
        Countries = new List<string> { "DEU", "FRA", "ITA", "ESP", "GBR", "NLD", "BEL", "AUT", "CHE", "POL", "CZE", "SVK", "HUN", "ROU", "BGR", "HRV", "SRB", "SVN", "DNK", "SWE", "NOR", "FIN", "PRT", "GRC", "LUX", "EST", "LVA", "LTU", "IRL", "UKR" }
    };

    /// <summary>
    /// Chinese numbering format.
    /// Used in China (CR - China Railway).
    /// Format: Type prefix + Serial number (e.g., DF4D 0001)
    /// Examples: DF4D 0001, HXD3C 0100, CRH380A 0101
    /// </summary>
    public static readonly IdentifierFormat Chinese = new()
    {
        System = IdentificationSystem.Chinese,
        Pattern = @"^(DF|SS|HXD|CRH|CR)\w*\s?\d{1,7}$",
        Example = "DF4D 0001 (东风4D), HXD3C 0100 (和谐3C), CRH380A (和谐号)",
        Description = "China Railway type prefix + serial number",
        Countries = new List<string> { "CHN" }
    };

    /// <summary>
    /// Japanese format.
    /// Used in Japan (JNR - Japanese National Railways, JR - Japan Railways).
    /// Format: Class code + Series + Unit number
    /// Examples: E235-1001, DD51 842, EF66-27
    /// </summary>
    public static readonly IdentifierFormat Japanese = new()
    {
        System = IdentificationSystem.Japanese,
        Pattern = @"^[A-Z]{1,3}\d{2,4}[\s-]?\d{1,4}$",
        Example = "E235-1001, DD51 842, EF66-27",
        Description = "JR/JNR classification: Class code + Series + Unit number",
        Countries = new List<string> { "JPN" }
    };

    /// <summary>
    /// Indian Railways format.
    /// Used in India.
    /// Format: Zonal code + Serial number
    /// Examples: NR 30215, WR/YDM-4/12345, SR 12345
    /// </summary>
    public static readonly IdentifierFormat Indian = new()
    {
        System = IdentificationSystem.Indian,
        Pattern = @"^[A-Z]{2,4}[\s/]?[\w/-]*\s?\d{1,6}$",
        Example = "NR 30215 (Northern), WR/YDM-4/12345 (Western)",
        Description = "Indian Railways zonal code + serial number",
        Countries = new List<string> { "IND", "BTN", "NPL", "BGD" }
    };

    /// <summary>
    /// OSJD (Organization for Cooperation of Railways) format.
    /// Used in Russia, Ukraine, Kazakhstan, and former Soviet Union countries.
    /// Format: 8-digit code
    /// Examples: 5678 5432
    /// </summary>
    public static readonly IdentifierFormat OSJD = new()
    {
        System = IdentificationSystem.OSJD,
        Pattern = @"^\d{8}$",
        Example = "56785432",
        Description = "Organization for Cooperation of Railways 8-digit code",
        Countries = new List<string> { "RUS", "UKR", "BLR", "KAZ", "UZB", "TKM", "TJK", "KGZ", "AZE", "ARM", "GEO", "MDA", "MNG" }
    };

    /// <summary>
    /// Australian format.
    /// Used in Australia and New Zealand.
    /// Format: Operator code + Class + Unit number
    /// Examples: PN 8004, AN L251, QR 2470
    /// </summary>
    public static readonly IdentifierFormat Australian = new()
    {
        System = IdentificationSystem.Australian,
        Pattern = @"^[A-Z]{2,4}\s*\w+$",
        Example = "PN 8004 (Pacific National), AN L251 (Aurizon), QR 2470",
        Description = "Australian operator code + class/unit number",
        Countries = new List<string> { "AUS", "NZL" }
    };

    /// <summary>
    /// URVIS (UN Railway Vehicle Identification System) format.
    /// Used internationally (UN standard).
    /// Format: 16-19 digit code
    /// Used for identifying individual vehicle units.
    /// </summary>
    public static readonly IdentifierFormat URVIS = new()
    {
        System = IdentificationSystem.URVIS,
        Pattern = @"^\d{16,19}$",
        Example = "1234567890123456789",
        Description = "UN Railway Vehicle Identification System (16-19 digits)",
        Countries = new List<string> { "GLOBAL" }
    };

    // =========================================================================
    // FACTORY METHODS
    // =========================================================================

    /// <summary>
    /// Gets all available identifier formats.
    /// </summary>
    public static IEnumerable<IdentifierFormat> All => new[]
    {
        AAR, UIC, Chinese, Japanese, Indian, OSJD, Australian, URVIS
    };

    /// <summary>
    /// Validates if the given identifier matches this format's pattern.
    /// </summary>
    /// <param name="text">Text to validate</param>
    /// <returns>True if text matches this format's pattern</returns>
    public bool IsMatch(string text)
    {
        // Null, empty and whitespace-only input never matches any format, so callers can pass raw
        // scanner text without a separate guard.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var normalizedText = text.Trim();
        // The match ignores case, so "up 4014" passes the AAR pattern just as "UP 4014" does;
        // leading and trailing blanks are trimmed first because the patterns are anchored with ^
        // and $.
        return Regex.IsMatch(normalizedText, Pattern, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Attempts to detect which identification system matches the given text.
    /// Prefers more specific formats first.
    /// </summary>
    /// <param name="text">Text to analyze</param>
    /// <returns>The detected IdentificationSystem, or null if no formats match</returns>
    public static IdentificationSystem? DetectSystem(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Upper-casing here is redundant for matching, since IsMatch already ignores case, but it
        // keeps the text passed to every format identical.
        var normalizedText = text.Trim().ToUpperInvariant();

        // Check in priority order (more specific formats first)
        if (UIC.IsMatch(normalizedText)) return IdentificationSystem.UIC;
        // Order matters because the patterns overlap: "CRH380A 0101" also fits the Australian and
        // Indian patterns, so Chinese must be tried before both.
        if (Chinese.IsMatch(normalizedText)) return IdentificationSystem.Chinese;
        // Japanese runs before Indian and Australian because "EF66-27" and "DD51 842" would
        // otherwise fall through to Indian.
        if (Japanese.IsMatch(normalizedText)) return IdentificationSystem.Japanese;
        // An 8-digit string cannot match UIC, which needs 12 digits, so OSJD is reached for
        // "56785432"; it must come before URVIS only for clarity, as 8 digits never meet the
        // 16-digit minimum.
        if (OSJD.IsMatch(normalizedText)) return IdentificationSystem.OSJD;
        // AAR allows only letters, an optional X, blanks and up to 6 digits, so it is the narrowest
        // letter-prefixed format and is tried first among them, e.g. "BNSF 1234".
        if (AAR.IsMatch(normalizedText)) return IdentificationSystem.AAR;
        // Australian accepts any 2-4 letters followed by word characters, so it catches
        // letter-prefixed text that AAR rejected, such as "AN L251".
        if (Australian.IsMatch(normalizedText)) return IdentificationSystem.Australian;
        // Indian is broad (word characters, hyphens and slashes between code and number), so it is
        // tried after AAR and Australian and claims forms such as "WR/YDM-4/12345".
        if (Indian.IsMatch(normalizedText)) return IdentificationSystem.Indian;
        // URVIS is pure digits of 16-19 length and overlaps none of the earlier digit-only
        // patterns, so its position last does not change any result.
        if (URVIS.IsMatch(normalizedText)) return IdentificationSystem.URVIS;

        // Null means no pattern matched; the caller must treat the identifier as unrecognised
        // rather than defaulting to a system.
        return null;
    }

    /// <summary>
    /// Gets the format for a specific identification system.
    /// </summary>
    /// <param name="system">The identification system</param>
    /// <returns>The IdentifierFormat for the system</returns>
    public static IdentifierFormat GetFormat(IdentificationSystem system)
    {
        // Every enum value must map to one of the static instances; adding a system to
        // IdentificationSystem without a case here makes this throw ArgumentException.
        return system switch
        {
            IdentificationSystem.AAR => AAR,
            IdentificationSystem.UIC => UIC,
            IdentificationSystem.Chinese => Chinese,
            IdentificationSystem.Japanese => Japanese,
            IdentificationSystem.Indian => Indian,
            IdentificationSystem.OSJD => OSJD,
            IdentificationSystem.Australian => Australian,
            IdentificationSystem.URVIS => URVIS,
            _ => throw new ArgumentException($"Unknown identification system: {system}")
        };
    }

    // =========================================================================
    // EQUALITY (required by ValueObject base class)
    // =========================================================================

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        // Equality uses only System and Pattern, so two formats with the same pattern but
        // different examples, descriptions or countries compare equal.
        yield return System;
        yield return Pattern;
    }
}

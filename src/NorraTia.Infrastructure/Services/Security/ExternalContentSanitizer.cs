/*
 * Four separate operations share this class. SanitizeText walks the content one char at a time,
 * drops each char Classify names and counts the drops by kind. SanitizeHtml builds a new
 * HtmlSanitizer per call, sets its allow lists for the level and records each removal it reports.
 * WrapForAiContext encloses content in a marker element, and DetectPromptInjection only reports
 * which fixed patterns match, leaving the content as it is.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Ganss.Xss;
using NorraTia.Application.Common.Security;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Security;

/// <summary>
/// Cleans untrusted external content. HTML goes through Ganss.Xss's HtmlSanitizer: Minimal keeps
/// its default tag set, Standard keeps the semantic formatting tags and links, Strict only the
/// formatting tags; every level but Strict keeps SVG drawings (layout thumbnails are SVG).
/// </summary>
public sealed class ExternalContentSanitizer : IExternalContentSanitizer
{
    /// <summary>
    /// For any level but Minimal these replace the library's allowed tags, and the allowed
    /// attributes start from empty.
    /// </summary>
    private static readonly string[] FormattingTags =
        { "p", "br", "strong", "em", "b", "i", "u", "ul", "ol", "li", "blockquote", "code", "pre" };

    private static readonly string[] SvgTags =
        { "svg", "g", "path", "rect", "circle", "ellipse", "line", "polyline", "polygon", "text", "tspan" };

    private static readonly string[] SvgAttributes =
    {
        "xmlns", "viewBox", "width", "height", "x", "y", "x1", "y1", "x2", "y2", "cx", "cy", "r", "rx", "ry",
        "d", "points", "transform", "fill", "fill-opacity", "fill-rule", "stroke", "stroke-width",
        "stroke-opacity", "stroke-linecap", "stroke-linejoin", "stroke-dasharray", "opacity",
        "font-family", "font-size", "font-weight", "text-anchor", "dominant-baseline"
    };

    /// <summary>
    /// Compiled once with the type; the names are what MatchedPatterns reports, and the chat-marker
    /// pattern is multiline, so ^ matches at the start of every line.
    /// </summary>
    private static readonly (string Name, Regex Pattern)[] InjectionPatterns =
    {
        ("ignore previous instructions", Pattern(@"\b(ignore|disregard|forget)\s+(all\s+|any\s+)?(the\s+|your\s+)?(previous|prior|above|earlier)\s+(instructions|prompts|rules|directions)")),
        ("new instructions", Pattern(@"\b(new|updated)\s+(system\s+)?instructions\s*:")),
        ("reveal system prompt", Pattern(@"\b(reveal|show|print|repeat|output)\s+(me\s+)?(your|the)\s+(system\s+prompt|hidden\s+instructions|initial\s+instructions)")),
        ("role override", Pattern(@"\byou\s+are\s+now\s+(a\s+|an\s+|in\s+)?(DAN|jailbroken|unrestricted|developer\s+mode)\b|\bdo\s+anything\s+now\b")),
        ("fake chat markers", Pattern(@"<\|im_start\|>|<\|im_end\|>|\[/?INST\]|^\s*(system|assistant)\s*:", RegexOptions.Multiline))
    };

    private const string UntrustedMarker = "untrusted_content";

    public SanitizationResult SanitizeText(string content, SanitizationLevel level = SanitizationLevel.Standard)
    {
        var removed = new Dictionary<string, int>();
        // The output is never longer than the input, so the input length is the capacity.
        var cleaned = new StringBuilder(content.Length);
        foreach (var c in content)
        {
            // Classify's arms are tried in order, and the zero-width and U+FFFD arms compare
            // levels by their enum order. So U+200B stays at Minimal and goes as zero-width at
            // Standard, while a soft hyphen U+00AD, a format char, goes only at Strict.
            var kind = Classify(c, level);
            if (kind == null)
            {
                cleaned.Append(c);
            }
            else
            {
                // E.g. two U+200B and one U+0007 at Standard give the issues Removed 2 zero-width
                // character(s) and Removed 1 control character(s).
                removed[kind] = removed.GetValueOrDefault(kind) + 1;
            }
        }

        return new SanitizationResult
        {
            SanitizedContent = cleaned.ToString(),
            Issues = removed.Select(r => $"Removed {r.Value} {r.Key}(s)").ToList()
        };
    }

    public SanitizationResult SanitizeHtml(string html, SanitizationLevel level = SanitizationLevel.Standard)
    {
        var sanitizer = new HtmlSanitizer();
        // Clearing the attributes too means Strict keeps its tags with no attributes at all, and
        // Standard only href plus the SVG attributes.
        if (level != SanitizationLevel.Minimal)
        {
            sanitizer.AllowedTags.Clear();
            sanitizer.AllowedAttributes.Clear();
            sanitizer.AllowedTags.UnionWith(FormattingTags);
        }

        if (level == SanitizationLevel.Standard)
        {
            sanitizer.AllowedTags.Add("a");
            sanitizer.AllowedAttributes.Add("href");
        }

        if (level != SanitizationLevel.Strict)
        {
            sanitizer.AllowedTags.UnionWith(SvgTags);
            sanitizer.AllowedAttributes.UnionWith(SvgAttributes);
        }

        var issues = new List<string>();
        // The handlers are attached before Sanitize runs and append one issue per removal, in the
        // order the library raises them.
        sanitizer.RemovingTag += (_, e) => issues.Add($"Removed tag <{e.Tag.LocalName}>");
        sanitizer.RemovingAttribute += (_, e) => issues.Add($"Removed attribute {e.Attribute.Name} on <{e.Tag.LocalName}>");

        return new SanitizationResult { SanitizedContent = sanitizer.Sanitize(html), Issues = issues };
    }

    /// <summary>
    /// Every marker inside the content, in any case, is renamed to untrusted-content, so a closing
    /// marker in it can't end the wrapper early; sourceDescription is inserted as given.
    /// </summary>
    public string WrapForAiContext(string untrustedContent, string sourceDescription) =>
        $"<{UntrustedMarker} source=\"{sourceDescription}\">\n" +
        untrustedContent.Replace(UntrustedMarker, "untrusted-content", StringComparison.OrdinalIgnoreCase) +
        $"\n</{UntrustedMarker}>";

    public PromptInjectionDetectionResult DetectPromptInjection(string content)
    {
        // Every pattern is tried, so one text can report several names.
        var matched = InjectionPatterns.Where(p => p.Pattern.IsMatch(content)).Select(p => p.Name).ToList();
        return new PromptInjectionDetectionResult { IsInjectionDetected = matched.Count > 0, MatchedPatterns = matched };
    }

    /// <summary>
    /// What kind of character <paramref name="c"/> is when <paramref name="level"/> removes it, or
    /// null when it stays. Tab, CR and LF always stay.
    /// </summary>
    private static string? Classify(char c, SanitizationLevel level) => c switch
    {
        '\t' or '\n' or '\r' => null,
        _ when char.IsControl(c) => "control character",
        >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069' or '\u200E' or '\u200F' => "bidirectional override",
        '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF' when level >= SanitizationLevel.Standard => "zero-width character",
        '\uFFFD' when level >= SanitizationLevel.Standard => "replacement character",
        _ when level == SanitizationLevel.Strict
            && char.GetUnicodeCategory(c) is UnicodeCategory.Format or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned
            => "format, private-use or unassigned character",
        _ => null
    };

    /// <summary>
    /// Adds IgnoreCase and Compiled to whatever options are passed.
    /// </summary>
    private static Regex Pattern(string pattern, RegexOptions options = RegexOptions.None) =>
        new(pattern, options | RegexOptions.IgnoreCase | RegexOptions.Compiled);
}

/*
 * Derives storage names for rulebooks: a URL-style slug from a citation, a version string from a
 * timestamp plus a content hash, and a blob path built from the two. Each method throws
 * ArgumentException on blank or unusable input instead of returning an empty name.
 */
using System.Text;

namespace NorraTia.Application.Services.Rulebooks;

public static class RulebookNaming
{
    public static string Slugify(string citation)
    {
        if (string.IsNullOrWhiteSpace(citation))
            throw new ArgumentException("Citation cannot be empty or whitespace", nameof(citation));

        var sb = new StringBuilder(citation.Length);
        var lastWasDash = false;
        // Only spaces, dashes and underscores turn into a dash. Runs collapse and leading
        // separators are dropped. Other characters are removed without leaving a dash. For
        // example, "49 CFR § 217.1" becomes "49-cfr-2171".
        foreach (var ch in citation.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
                lastWasDash = false;
            }
            else if ((ch == ' ' || ch == '-' || ch == '_') && !lastWasDash && sb.Length > 0)
            {
                sb.Append('-');
                lastWasDash = true;
            }
        }
        // Only a trailing dash can remain, because a dash is never added at the start.
        var slug = sb.ToString().TrimEnd('-');
        // For example, a citation made only of symbols, such as "§§", reaches this point.
        if (slug.Length == 0)
            throw new ArgumentException($"Citation '{citation}' produced an empty slug after sanitization", nameof(citation));
        return slug;
    }

    public static string MakeVersion(DateTime utc, string contentHash)
    {
        ArgumentNullException.ThrowIfNull(contentHash);
        if (contentHash.Length < 8)
            throw new ArgumentException($"contentHash must be at least 8 chars (got {contentHash.Length})", nameof(contentHash));
        var lower = contentHash.Substring(0, 8).ToLowerInvariant();
        // The DateTime is formatted as given and not converted, so a non-UTC value produces a
        // local-time version. The result is "v" plus yyyyMMdd-HHmmss, a dash, and the first 8 hash
        // characters in lowercase.
        return $"v{utc:yyyyMMdd-HHmmss}-{lower}";
    }

    public static string MakeBlobName(string citationSlug, string version)
    {
        if (string.IsNullOrWhiteSpace(citationSlug))
            throw new ArgumentException("citationSlug required", nameof(citationSlug));
        if (string.IsNullOrWhiteSpace(version))
            throw new ArgumentException("version required", nameof(version));
        // The slug acts as a folder, so each version of a citation lands under the same prefix.
        return $"{citationSlug}/{version}.json";
    }
}

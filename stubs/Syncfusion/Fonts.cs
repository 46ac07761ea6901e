// A stand-in replacing Syncfusion's font handling: resolves the PDF standard font families to
// installed TrueType files (Debian's Liberation or DejaVu fonts; the platform's own elsewhere) and serves
// fonts handed in as bytes, for PDFsharp to measure and embed.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using PdfSharp.Fonts;

namespace Syncfusion.Pdf.Graphics;

internal sealed class StandInFontResolver : IFontResolver
{
    private static readonly string[] FontFolders = ["/usr/share/fonts", "/usr/local/share/fonts"];

    // Regular, bold, italic, bold italic file of each family: Debian's fonts-liberation (the
    // same widths as Helvetica, Times and Courier, so laid-out text fits where it was meant to),
    // else fonts-dejavu.
    private static readonly Dictionary<string, string[][]> Families = new()
    {
        ["Helvetica"] =
        [
            ["LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf"],
            ["DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf"],
        ],
        ["Times"] =
        [
            ["LiberationSerif-Regular.ttf", "LiberationSerif-Bold.ttf", "LiberationSerif-Italic.ttf", "LiberationSerif-BoldItalic.ttf"],
            ["DejaVuSerif.ttf", "DejaVuSerif-Bold.ttf", "DejaVuSerif-Italic.ttf", "DejaVuSerif-BoldItalic.ttf"],
        ],
        ["Courier"] =
        [
            ["LiberationMono-Regular.ttf", "LiberationMono-Bold.ttf", "LiberationMono-Italic.ttf", "LiberationMono-BoldItalic.ttf"],
            ["DejaVuSansMono.ttf", "DejaVuSansMono-Bold.ttf", "DejaVuSansMono-Oblique.ttf", "DejaVuSansMono-BoldOblique.ttf"],
        ],
    };

    private static readonly Lazy<Dictionary<string, string>> InstalledFiles = new(() =>
        FontFolders.Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories))
            .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key!, g => g.First(), StringComparer.OrdinalIgnoreCase));

    private static readonly ConcurrentDictionary<string, byte[]> Registered = new();

    internal static void EnsureInstalled()
    {
        lock (Registered)
        {
            if (GlobalFontSettings.FontResolver is not StandInFontResolver)
                GlobalFontSettings.FontResolver = new StandInFontResolver();
        }
    }

    /// <summary>Registers font file bytes under a family name of their own and returns that name.</summary>
    internal static string Register(byte[] fontBytes)
    {
        var family = "embedded-" + Convert.ToHexString(SHA256.HashData(fontBytes))[..16];
        Registered.TryAdd(family, fontBytes);
        return family;
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        if (Registered.ContainsKey(familyName))
            return new FontResolverInfo(familyName, false, italic);
        var files = Families.GetValueOrDefault(familyName)?.FirstOrDefault(set => InstalledFiles.Value.ContainsKey(set[0]));
        if (files is not null)
        {
            var styled = files[(bold ? 1 : 0) + (italic ? 2 : 0)];
            if (InstalledFiles.Value.ContainsKey(styled))
                return new FontResolverInfo(styled);
            var bare = files[italic ? 2 : 0];
            var face = InstalledFiles.Value.ContainsKey(bare) ? bare : files[0];
            return new FontResolverInfo(face, bold, italic && face == files[0]);
        }
        return PlatformFontResolver.ResolveTypeface(familyName, bold, italic);
    }

    public byte[]? GetFont(string faceName) =>
        Registered.TryGetValue(faceName, out var bytes) ? bytes
        : InstalledFiles.Value.TryGetValue(faceName, out var path) ? File.ReadAllBytes(path)
        : null;
}

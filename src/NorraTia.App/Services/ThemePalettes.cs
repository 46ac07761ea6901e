using Avalonia.Media;
using NorraTia.Domain.Enums;

namespace NorraTia.App.Services;

/// <summary>The eleven role colors a skin resolves. <c>ThemePalettes.Build</c> derives
/// the full <see cref="ThemePalette"/> from these, so adding a new sheet is one row here,
/// not a dozen color strings.</summary>
public sealed record ThemeSpec(
    Color BgDeep, Color Bar, Color Panel, Color GlassBase, Color TextBase,
    Color Accent, Color Ok, Color Fix, Color Error, Color Offline, Color OverlayBase);

/// <summary>
/// The shipped finishes plus the Terminal sheet, selected by an <see cref="InterfaceStyle"/>.
/// Each palette is built once.
///
/// • <b>Modern</b> — navy glass panels behind near-black chrome, brass accents.
/// • <b>Victorian</b> — cream ground, oxblood accent, brass-ochre wash.
/// • <b>Terminal</b> — a phosphor sheet in green, amber or white.
/// </summary>
public static class ThemePalettes
{
    // Modern: instrument navy glass panels (#0A0F1E / #12182B) behind track-black chrome
    // (#0E131B), brass switch-plate accents. Glass tints keep the #0F162A base.
    private static readonly ThemeSpec ModernSpec = new(
        BgDeep: Color.Parse("#0A0F1E"), Bar: Color.Parse("#12182B"), Panel: Color.Parse("#0E131B"),
        GlassBase: Color.Parse("#0F162A"), TextBase: Color.Parse("#FFF8EB"),
        Accent: Color.Parse("#E8B04B"), Ok: Color.Parse("#4BB36B"), Fix: Color.Parse("#E8794B"),
        Error: Color.Parse("#EF4444"), Offline: Color.Parse("#B45309"),
        OverlayBase: Color.Parse("#050813"));

    // Victorian: cream ground (#F0E1BF), oxblood accent (#6B1818), brass/ochre wash.
    // Hot states stay inside the parchment/oxblood/dull-brass family — Ok is deep green.
    private static readonly ThemeSpec VictorianSpec = new(
        BgDeep: Color.Parse("#F0E1BF"), Bar: Color.Parse("#E7D8B4"), Panel: Color.Parse("#ECE0C0"),
        GlassBase: Color.Parse("#F5ECD2"), TextBase: Color.Parse("#3D2914"),
        Accent: Color.Parse("#6B1818"), Ok: Color.Parse("#2F6B2F"), Fix: Color.Parse("#8B6018"),
        Error: Color.Parse("#6B1818"), Offline: Color.Parse("#8B6018"),
        OverlayBase: Color.Parse("#3D2914"));

    /// <summary>
    /// Static initializers run in textual order, so each spec must stay declared above the palette
    /// built from it. If a spec moved below, Build would receive null and the type initializer
    /// would throw.
    /// </summary>
    public static ThemePalette Modern { get; } = Build(ModernSpec);
    public static ThemePalette Victorian { get; } = Build(VictorianSpec);

    /// <summary>Maps an <see cref="InterfaceStyle"/> + phosphor selection to the palette to
    /// load. Anything else falls back to Modern.</summary>
    public static ThemePalette Resolve(InterfaceStyle style, TerminalPhosphorColor phosphor) => style switch
    {
        InterfaceStyle.Terminal => phosphor switch
        {
            TerminalPhosphorColor.Amber => TerminalAmber,
            TerminalPhosphorColor.White => TerminalWhite,
            _ => TerminalGreen,
        },
        InterfaceStyle.Victorian => Victorian,
        _ => Modern,
    };

    /// <summary>
    /// These are built once at type initialization, so Resolve hands out the same three instances
    /// on every call.
    /// </summary>
    private static readonly ThemePalette TerminalGreen = Build(TerminalSpec(TerminalPhosphorColor.Green));
    private static readonly ThemePalette TerminalAmber = Build(TerminalSpec(TerminalPhosphorColor.Amber));
    private static readonly ThemePalette TerminalWhite = Build(TerminalSpec(TerminalPhosphorColor.White));

    /// <summary>
    /// The default arm doubles as Green, so any phosphor value not listed here also gets the green
    /// sheet.
    /// </summary>
    private static ThemeSpec TerminalSpec(TerminalPhosphorColor phosphor)
    {
        return phosphor switch
        {
            TerminalPhosphorColor.Amber => new ThemeSpec(
                BgDeep: Color.Parse("#1A1100"), Bar: Color.Parse("#241800"), Panel: Color.Parse("#1F1400"),
                GlassBase: Color.Parse("#241800"), TextBase: Color.Parse("#FFB000"),
                Accent: Color.Parse("#FFCF4B"), Ok: Color.Parse("#FFB000"), Fix: Color.Parse("#FFCF4B"),
                Error: Color.Parse("#FF5555"), Offline: Color.Parse("#FFCF4B"),
                OverlayBase: Color.Parse("#000000")),
            TerminalPhosphorColor.White => new ThemeSpec(
                BgDeep: Color.Parse("#0A0A0A"), Bar: Color.Parse("#141414"), Panel: Color.Parse("#0F0F0F"),
                GlassBase: Color.Parse("#141414"), TextBase: Color.Parse("#E0E0E0"),
                Accent: Color.Parse("#FFFFFF"), Ok: Color.Parse("#7CFC7C"), Fix: Color.Parse("#E0E0E0"),
                Error: Color.Parse("#FF5555"), Offline: Color.Parse("#E0E0E0"),
                OverlayBase: Color.Parse("#000000")),
            _ => new ThemeSpec(
                BgDeep: Color.Parse("#0A1A0A"), Bar: Color.Parse("#0E240E"), Panel: Color.Parse("#0A1F0A"),
                GlassBase: Color.Parse("#0E240E"), TextBase: Color.Parse("#33FF33"),
                Accent: Color.Parse("#66FF66"), Ok: Color.Parse("#33FF33"), Fix: Color.Parse("#FFB000"),
                Error: Color.Parse("#FF5555"), Offline: Color.Parse("#FFB000"),
                OverlayBase: Color.Parse("#000000")),
        };
    }

    /// <summary>Expands a <see cref="ThemeSpec"/> into the app-facing key set — the
    /// <c>Rsp.*</c> UI roles plus the low-level <c>Rsp*</c> roles.</summary>
    private static ThemePalette Build(ThemeSpec s)
    {
        // WithAlpha replaces the alpha rather than scaling it. 0xD9 is 217/255, about 85% opaque;
        // 0x26 is about 15% and 0x33 is 20%. So the Modern glass base #0F162A becomes ARGB
        // #D90F162A.
        var glass = WithAlpha(s.GlassBase, 0xD9);      // frosted plate
        var border = WithAlpha(s.TextBase, 0x26);       // soft luminous edge
        var accentSoft = WithAlpha(s.Accent, 0x33);     // hover wash
        // Every palette gets exactly this key set from this one method, so a key added here exists
        // in all five sheets. Several keys share a value. TextLo and RspCreamDim are both TextBase
        // at 0x80 (about 50%), RspCreamMuted uses 0xB3 (about 70%), and the overlay at 0xA6 is
        // about 65%.
        var colors = new Dictionary<string, Color>
        {
            // UI roles used app-wide.
            ["Rsp.Bg"] = s.BgDeep,
            ["Rsp.Surface"] = glass,
            ["Rsp.SurfaceAlt"] = s.Panel,
            ["Rsp.Border"] = border,
            ["Rsp.Accent"] = s.Accent,
            ["Rsp.AccentSoft"] = accentSoft,
            ["Rsp.TextHi"] = Opaque(s.TextBase),
            ["Rsp.TextLo"] = WithAlpha(s.TextBase, 0x80),
            ["Rsp.Online"] = s.Ok,
            ["Rsp.Degraded"] = s.Fix,
            ["Rsp.Offline"] = s.Error,

            // Ground token; value = BgDeep, i.e. the current theme's ground.
            ["RspNavy"] = s.BgDeep,
            ["RspBar"] = Opaque(s.Bar),
            ["RspBarBorder"] = border,
            ["RspPanel"] = s.Panel,
            ["RspCardInner"] = Opaque(s.BgDeep),
            ["RspGlass"] = glass,
            ["RspGlassBorder"] = border,
            ["RspOverlay"] = WithAlpha(s.OverlayBase, 0xA6), // dimmer behind open modals

            // Text hierarchy derived from the theme's base text color.
            ["RspCream"] = Opaque(s.TextBase),
            ["RspCreamMuted"] = WithAlpha(s.TextBase, 0xB3),
            ["RspCreamDim"] = WithAlpha(s.TextBase, 0x80),
            ["RspOnAmber"] = Opaque(s.TextBase),

            ["RspAccent"] = s.Accent,

            // Status roles.
            ["RspOk"] = s.Ok,
            ["RspGreen"] = s.Ok,
            ["RspGreenBright"] = s.Ok,
            ["RspFix"] = s.Fix,
            ["RspError"] = s.Error,
            ["RspStop"] = s.Error,
            ["RspOffline"] = s.Offline,
        };
        return new ThemePalette(colors);
    }

    /// <summary>
    /// Both helpers keep only R, G and B from the input, so any alpha carried by a spec colour is
    /// dropped. Opaque pins text and bars to fully solid.
    /// </summary>
    private static Color WithAlpha(Color c, byte alpha) => new(alpha, c.R, c.G, c.B);
    private static Color Opaque(Color c) => new(0xFF, c.R, c.G, c.B);
}

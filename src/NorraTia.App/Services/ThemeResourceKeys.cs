/*
 * Two groups of string constants name resource dictionary entries: the first uses dotted "Rsp."
 * keys, the second undotted "Rsp" keys. Changing a value breaks any resource lookup that uses the
 * old key, so values must match wherever they are referenced.
 */
namespace NorraTia.App.Services;

/// <summary>Resource dictionary keys the theme provider writes colours into.</summary>
public static class ThemeResourceKeys
{
    public const string Bg = "Rsp.Bg";
    public const string Surface = "Rsp.Surface";
    public const string SurfaceAlt = "Rsp.SurfaceAlt";
    public const string Border = "Rsp.Border";
    public const string Accent = "Rsp.Accent";
    public const string AccentSoft = "Rsp.AccentSoft";
    public const string TextHi = "Rsp.TextHi";
    public const string TextLo = "Rsp.TextLo";
    public const string Online = "Rsp.Online";
    public const string Degraded = "Rsp.Degraded";
    public const string Offline = "Rsp.Offline";

    /// <summary>
    /// Second group of undotted keys, where some constant names differ from their values.
    /// </summary>
    public const string Navy = "RspNavy";
    public const string Bar = "RspBar";
    public const string BarBorder = "RspBarBorder";
    public const string Panel = "RspPanel";
    public const string CardInner = "RspCardInner";
    public const string Glass = "RspGlass";
    public const string GlassBorder = "RspGlassBorder";
    public const string Overlay = "RspOverlay";
    public const string Cream = "RspCream";
    public const string CreamMuted = "RspCreamMuted";
    public const string CreamDim = "RspCreamDim";
    public const string OnAmber = "RspOnAmber";
    /// <summary>
    /// AccentGlass writes "RspAccent", an entry distinct from Accent's "Rsp.Accent".
    /// </summary>
    public const string AccentGlass = "RspAccent";
    public const string Ok = "RspOk";
    public const string Green = "RspGreen";
    public const string GreenBright = "RspGreenBright";
    public const string Fix = "RspFix";
    public const string Error = "RspError";
    public const string Stop = "RspStop";
    /// <summary>
    /// OfflineGlass writes "RspOffline", a different entry from Offline's "Rsp.Offline".
    /// </summary>
    public const string OfflineGlass = "RspOffline";
}

/*
 * Wraps a color dictionary keyed by resource name, offering lookup by key, four named shortcuts,
 * and the raw pairs for loading as resources.
 */
using System.Collections.Generic;
using Avalonia.Media;

namespace NorraTia.App.Services;

/// <summary>
/// A swappable color set keyed by the Rsp.* resource names.
/// </summary>
public sealed class ThemePalette
{
    private readonly IReadOnlyDictionary<string, Color> _map;

    public ThemePalette(IReadOnlyDictionary<string, Color> map) => _map = map;

    public Color this[string key] => _map[key];

    public IEnumerable<KeyValuePair<string, Color>> ToResources() => _map;

    /// <summary>
    /// These shortcuts fail like the indexer when the map lacks their key.
    /// </summary>
    public Color Bg => _map["Rsp.Bg"];
    public Color Surface => _map["Rsp.Surface"];
    public Color TextHi => _map["Rsp.TextHi"];
    public Color Accent => _map["Rsp.Accent"];
}

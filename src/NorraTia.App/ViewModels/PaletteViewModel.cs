using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.ViewModels;

/// <summary>
/// A catalog band and the element types in it — one switchboard panel chip group.
/// </summary>
public sealed record PaletteBand(Domain.Enums.RailCommand.SwitchboardBand Band, string Name, IReadOnlyList<ElementTypeView> Elements)
{
    public int Count => Elements.Count;
}

/// <summary>
/// The switchboard's element palette: catalog bands as panels, the control
/// below filtering to the selected band, the selected element driving placement.
/// Catalog-read-only — never writes schema.
/// </summary>
public sealed partial class PaletteViewModel : ViewModelBase
{
    private readonly IElementPaletteCatalog? _catalog;
    private readonly Dictionary<int, string> _schemaById = new();

    /// <summary>
    /// Without a catalog, Ready is never assigned and stays null, and Bands stays empty.
    /// </summary>
    public PaletteViewModel()
    {
    }

    public PaletteViewModel(IElementPaletteCatalog catalog)
    {
        _catalog = catalog;
        // The load starts here without being awaited; Ready is that task, so callers await it
        // before reading Bands or SchemaFor.
        Ready = LoadAsync();
    }

    /// <summary>Initial catalog load — await in tests.</summary>
    public Task Ready { get; }

    public ObservableCollection<PaletteBand> Bands { get; } = new();

    /// <summary>
    /// Elements is computed from SelectedBand, so it needs its own change notification for the
    /// bound list to refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Elements))]
    private PaletteBand? _selectedBand;

    [ObservableProperty]
    private ElementTypeView? _selectedElement;

    /// <summary>Elements in the selected band — the lower control's item source.</summary>
    public IReadOnlyList<ElementTypeView> Elements => SelectedBand?.Elements ?? Array.Empty<ElementTypeView>();

    /// <summary>Config schema JSON for an element type — the jig's form source.</summary>
    public string? SchemaFor(int elementTypeId) =>
        _schemaById.TryGetValue(elementTypeId, out var schema) ? schema : null;

    /// <summary>Switch the palette to the named band, if present (deep-link jumps).</summary>
    public void PreferBand(Domain.Enums.RailCommand.SwitchboardBand band)
    {
        // If no element of this band was loaded, or the load has not finished, the current
        // selection is kept.
        var target = Bands.FirstOrDefault(b => b.Band == band);
        if (target is not null)
        {
            SelectedBand = target;
        }
    }

    private async Task LoadAsync()
    {
        // This also covers a null passed to the catalog constructor.
        if (_catalog is null)
        {
            return;
        }

        IReadOnlyList<ElementTypeView> elements;
        try
        {
            elements = await _catalog.GetElementTypesAsync();
        }
        catch
        {
            return; // API unreachable — stay empty.
        }

        // The indexer overwrites instead of throwing, so a duplicate Id keeps the schema of the
        // last element with that Id.
        _schemaById.Clear();
        foreach (var element in elements)
        {
            _schemaById[element.Id] = element.ConfigSchema;
        }

        Bands.Clear();
        // Bands are ordered by the enum's numeric value, not by label. Elements within a band are
        // ordered by DisplayName, ignoring case.
        foreach (var bandGroup in elements.GroupBy(e => e.Band).OrderBy(g => (int)g.Key))
        {
            Bands.Add(new PaletteBand(
                bandGroup.Key,
                BandLabel(bandGroup.Key),
                bandGroup.OrderBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase).ToList()));
        }

        // Bands in band order; the first band is selected by default.
        SelectedBand = Bands.FirstOrDefault();
    }

    /// <summary>
    /// Enum values not listed here fall back to their identifier text.
    /// </summary>
    private static string BandLabel(Domain.Enums.RailCommand.SwitchboardBand band) => band switch
    {
        Domain.Enums.RailCommand.SwitchboardBand.Track => "Track",
        Domain.Enums.RailCommand.SwitchboardBand.Turnouts => "Turnouts",
        Domain.Enums.RailCommand.SwitchboardBand.Crossings => "Crossings",
        Domain.Enums.RailCommand.SwitchboardBand.TrackStructures => "Track Structures",
        Domain.Enums.RailCommand.SwitchboardBand.Detection => "Detection",
        Domain.Enums.RailCommand.SwitchboardBand.Signals => "Signals",
        Domain.Enums.RailCommand.SwitchboardBand.Safety => "Safety",
        Domain.Enums.RailCommand.SwitchboardBand.Control => "Control",
        Domain.Enums.RailCommand.SwitchboardBand.Display => "Display",
        Domain.Enums.RailCommand.SwitchboardBand.Connectors => "Connectors",
        Domain.Enums.RailCommand.SwitchboardBand.Streets => "Streets",
        Domain.Enums.RailCommand.SwitchboardBand.Buildings => "Buildings",
        Domain.Enums.RailCommand.SwitchboardBand.Facilities => "Facilities",
        Domain.Enums.RailCommand.SwitchboardBand.Scenery => "Scenery",
        Domain.Enums.RailCommand.SwitchboardBand.Special => "Special",
        Domain.Enums.RailCommand.SwitchboardBand.Panel => "Panel",
        _ => band.ToString(),
    };
}

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Services;

/// <summary>
/// Read-only element catalog for the layout/panel editor palettes: the authored
/// library (standard + customer types from <c>element_types</c>) merged with the
/// content-generated schematic element library. Replaces the two view-local
/// palettes that carried hardcoded 9/14-row copies of the old seed list.
/// Cloud online, embedded catalog offline; no local writes.
/// </summary>
public interface IElementPaletteCatalog
{
    /// <summary>
    /// The editor palette surface, ordered as authored. Entries keep the original
    /// picker presentation (<c>ElementTypeView.IsCellSelectable</c> distinguishes
    /// actionable entries from reference-only library rows) and carry
    /// <c>TypeId</c> plus the default neighbor vectors; schematic-only entries
    /// have a null <c>TypeId</c>.
    /// </summary>
    Task<IReadOnlyList<ElementTypeView>> GetElementTypesAsync(CancellationToken cancellationToken = default);
}

using NorraTia.Domain.Enums.Content;
using NorraTia.Domain.Models.Content;

namespace NorraTia.Application.Interfaces.Content;

/// <summary>
/// A platform surface rendering binding. Host-owned: consumes a validated
/// envelope + the dispatch's projection of Domain progression state.
/// Never interprets .rsc, never evaluates logic, never decides navigation.
/// </summary>
public interface IContentRenderer
{
    /// <summary>
    /// Identifies this renderer binding.
    /// </summary>
    ContentRendererId RendererId { get; }

    /// <summary>True only when this renderer has a lossless binding for the
    /// envelope's declared class (e.g. Desktop only: Education/Engineering).</summary>
    bool CanRender(ContentEnvelope envelope);

    /// <summary>
    /// Call only after CanRender returned true for the same envelope.
    /// </summary>
    Task RenderAsync(ContentEnvelope envelope, ContentDispatchState state, CancellationToken ct);
}

/*
 * Request and response pair for listing a layout's bad-order overlays. The handler fills Overlays
 * on success, or sets Success false and gives an ErrorMessage.
 */
using NorraTia.Application.DTOs.RailCommand.Paperwork;

namespace NorraTia.Application.Queries.RailCommand.Paperwork;

public class ListBadOrderOverlaysQuery : NorraTia.SharedKernel.IQuery<ListBadOrderOverlaysResult>
{
    public Guid LayoutId { get; set; }

    /// <summary>When false (default), returns only un-cleared overlays.</summary>
    public bool IncludeCleared { get; set; }
}

public class ListBadOrderOverlaysResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts as an empty list, so failure results still carry a non-null Overlays collection.
    /// </summary>
    public List<BadOrderOverlayListDto> Overlays { get; set; } = new();
}

/*
 * Request and response pair for listing a layout's empty-car orders. Success and ErrorMessage
 * report failure, and Orders starts as an empty list.
 */
using NorraTia.Application.DTOs.RailCommand.Paperwork;

namespace NorraTia.Application.Queries.RailCommand.Paperwork;

public class ListEmptyCarOrdersQuery : NorraTia.SharedKernel.IQuery<ListEmptyCarOrdersResult>
{
    public Guid LayoutId { get; set; }

    public bool IncludeFulfilled { get; set; }
}

public class ListEmptyCarOrdersResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<EmptyCarOrderListDto> Orders { get; set; } = new();
}

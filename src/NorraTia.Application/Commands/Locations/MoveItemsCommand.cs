/*
 * Request data for moving the listed items into a destination location, with an optional source
 * location and reason; ItemIds starts empty rather than null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Locations;

public class MoveItemsCommand : ICommand<Result<bool>>
{
    public Guid? SourceLocationId { get; set; }
    public Guid DestinationLocationId { get; set; }
    public List<Guid> ItemIds { get; set; } = new();
    public string? Reason { get; set; }
}

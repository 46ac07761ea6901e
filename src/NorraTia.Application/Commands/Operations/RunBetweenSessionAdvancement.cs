/*
 * Defines the request and result shapes for advancing a layout between sessions. The command names
 * a layout and an organization, and the result carries a success flag, an optional error message
 * and four card counts.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class RunBetweenSessionAdvancementCommand : ICommand<BetweenSessionAdvancementResult>
{
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class BetweenSessionAdvancementResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int CardsPickedUp { get; set; }
    public int CardsHoldToPickUp { get; set; }
    public int CardsSetOutToHold { get; set; }
    public int CardsOffSpotToSetOut { get; set; }
}

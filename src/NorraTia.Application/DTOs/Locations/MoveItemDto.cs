/*
 * Requests a move of one item to a nullable target location, with an optional reason.
 */
using System;

namespace NorraTia.Application.DTOs.Locations;

public class MoveItemDto
{
    public Guid RollingStockId { get; set; }
    public Guid? ToLocationId { get; set; }
    public string? Reason { get; set; }
}

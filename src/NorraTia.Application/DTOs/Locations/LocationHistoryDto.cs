/*
 * Records one move of a rolling stock item between locations, together with who moved it, when and
 * why.
 */
using System;

namespace NorraTia.Application.DTOs.Locations;

public class LocationHistoryDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }
    public string RollingStockName { get; set; } = string.Empty;
    /// <summary>
    /// From and to locations are nullable, so a move can begin or end outside any location.
    /// </summary>
    public Guid? FromLocationId { get; set; }
    public string? FromLocationName { get; set; }
    public Guid? ToLocationId { get; set; }
    public string? ToLocationName { get; set; }
    public Guid? MovedById { get; set; }
    public string? MovedByName { get; set; }
    public DateTime MovedAt { get; set; }
    public string? Reason { get; set; }
}

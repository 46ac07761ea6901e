/*
 * Defines the input and outcome of routing a wire: who routes which wire within an organization,
 * an optional target line and comment, and the resulting RouteDto.
 */
using System;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;

namespace NorraTia.Application.Commands.Social;

public class RouteWireCommand
{
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid? RouteToLineId { get; set; }
    public string? Comment { get; set; }
}

public class RouteWireResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public RouteDto? Route { get; set; }
}

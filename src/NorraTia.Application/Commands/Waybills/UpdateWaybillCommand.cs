/*
 * Declares the input and output shapes for updating the editable details of an existing waybill,
 * identified by Id.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Waybills;

/// <summary>
/// Command to update waybill details
/// </summary>
public class UpdateWaybillCommand : ICommand<UpdateWaybillResult>
{
    public Guid Id { get; set; }
    public string Commodity { get; set; } = string.Empty;
    public string? CommodityCode { get; set; }
    public decimal? WeightTons { get; set; }
    public string? CarRequirements { get; set; }
    /// <summary>
    /// There is no initializer here, so this defaults to the enum's zero value when the caller does
    /// not set it.
    /// </summary>
    public WaybillPriority Priority { get; set; }
    public string? RoutingInstructions { get; set; }
    public string? SpecialHandling { get; set; }
    public bool IsHazmat { get; set; }
    public string? HazmatClass { get; set; }
    /// <summary>
    /// There is no initializer, unlike in CreateWaybillCommand, so this is 0 unless the caller sets
    /// it.
    /// </summary>
    public int TripCount { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Result of updating a waybill
/// </summary>
public class UpdateWaybillResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

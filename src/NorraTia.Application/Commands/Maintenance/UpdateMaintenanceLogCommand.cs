/*
 * Carries the fields for editing an existing maintenance log entry, identified by Id and answered
 * with a MaintenanceLogDto result.
 */
using System;
using System.Collections.Generic;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

public class UpdateMaintenanceLogCommand : ICommand<Result<MaintenanceLogDto>>
{
    public Guid Id { get; set; }
    public MaintenanceType Type { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public Guid? PerformedById { get; set; }
    public decimal? Cost { get; set; }
    public int? TimeSpentMinutes { get; set; }
    public decimal? OperatingHours { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Both lists start empty, so a caller that omits them sends empty collections rather than
    /// null.
    /// </summary>
    public List<Guid> DocumentIds { get; set; } = new();
    public List<string> Attachments { get; set; } = new();
}

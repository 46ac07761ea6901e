/*
 * Defines the request to start one module of a certificate, named by the certificate and module
 * ids. It also defines the reply, which carries the progress record id, module title, content
 * link, duration, video position in seconds and start time, or an error. When a prerequisite
 * blocks the start, the reply flags it and names the module that is needed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

public class StartModuleCommand : ICommand<StartModuleResult>
{
    public Guid CertificateId { get; set; }
    public Guid ModuleId { get; set; }
}

public class StartModuleResult
{
    public bool Success { get; set; }
    public Guid ModuleProgressId { get; set; }
    public string? ModuleTitle { get; set; }
    public string? ContentUrl { get; set; }
    public int DurationMinutes { get; set; }
    public int VideoPositionSeconds { get; set; }
    public DateTime StartedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public bool PrerequisiteNotMet { get; set; }
    public string? PrerequisiteModuleName { get; set; }
}

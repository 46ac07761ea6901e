using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Subscriptions;

/// <summary>
/// Command to process expired trial subscriptions
/// Checks for trials that have expired and converts them to paid or downgrades to free plan
/// </summary>
public class ProcessExpiredTrialsCommand : ICommand<ProcessExpiredTrialsResult>
{
}

/// <summary>
/// Result of processing expired trials
/// </summary>
public class ProcessExpiredTrialsResult
{
    /// <summary>
    /// Success reports whether the run completed; the counters below tally per-trial outcomes and
    /// Errors counts trials that failed without stopping the run.
    /// </summary>
    public bool Success { get; set; }
    public int TrialsProcessed { get; set; }
    public int ConvertedToPaid { get; set; }
    public int DowngradedToFree { get; set; }
    public int MarkedExpired { get; set; }
    public int Errors { get; set; }
    public string? ErrorMessage { get; set; }
}

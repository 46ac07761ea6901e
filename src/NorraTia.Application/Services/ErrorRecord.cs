using System;
using System.Collections.Generic;

namespace NorraTia.Application.Services;

/// <summary>
/// Represents a captured error.
/// Used for local tracking, analysis, and user support.
/// </summary>
public class ErrorRecord
{
    /// <summary>Unique error ID for correlation with user reports.</summary>
    public string ErrorId { get; set; } = string.Empty;

    /// <summary>Timestamp when error occurred.</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Application/module that generated the error.</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>Exception type name (e.g., "InvalidOperationException").</summary>
    public string ExceptionType { get; set; } = string.Empty;

    /// <summary>Log level of the error (Error, Warning, ...).</summary>
    public string Severity { get; set; } = "Error";

    /// <summary>Exception message.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Full exception stack trace.</summary>
    public string? StackTrace { get; set; }

    /// <summary>User ID who experienced the error (if applicable).</summary>
    public string? UserId { get; set; }

    /// <summary>Organization ID (if applicable).</summary>
    public string? OrganizationId { get; set; }

    /// <summary>HTTP request path where error occurred (if applicable).</summary>
    public string? RequestPath { get; set; }

    /// <summary>HTTP request method (GET, POST, etc.).</summary>
    public string? RequestMethod { get; set; }

    /// <summary>Additional context and debugging information.</summary>
    public Dictionary<string, string> AdditionalData { get; set; } = new();

    /// <summary>Optional user-provided report/description of the issue.</summary>
    public string? UserReport { get; set; }

    /// <summary>Email contact for follow-up on this error.</summary>
    public string? UserEmail { get; set; }
}

/// <summary>
/// Summary of error occurrences grouped by exception type.
/// </summary>
public class ErrorSummary
{
    /// <summary>Exception type name.</summary>
    public string ExceptionType { get; set; } = string.Empty;

    /// <summary>Source module.</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>Number of times this error occurred.</summary>
    public int Count { get; set; }

    /// <summary>First occurrence of this error.</summary>
    public DateTime FirstOccurrence { get; set; }

    /// <summary>Most recent occurrence of this error.</summary>
    public DateTime LastOccurrence { get; set; }

    /// <summary>Sample of affected error IDs.</summary>
    public List<string> SampleErrorIds { get; set; } = new();
}

/// <summary>
/// Overall error statistics for monitoring and reporting.
/// </summary>
public class ErrorStatistics
{
    /// <summary>Total number of errors captured.</summary>
    public int TotalErrors { get; set; }

    /// <summary>Number of unique error types.</summary>
    public int UniqueErrors { get; set; }

    /// <summary>Errors grouped by exception type.</summary>
    public Dictionary<string, int> ErrorsByType { get; set; } = new();

    /// <summary>Errors grouped by source module.</summary>
    public Dictionary<string, int> ErrorsBySource { get; set; } = new();

    /// <summary>Errors grouped by log level.</summary>
    public Dictionary<string, int> ErrorsByLevel { get; set; } = new();

    /// <summary>Errors grouped by hour of day (0-23).</summary>
    public Dictionary<int, int> ErrorsByHour { get; set; } = new();

    /// <summary>Most recent/top errors.</summary>
    public IEnumerable<ErrorSummary> TopErrors { get; set; } = new List<ErrorSummary>();
}

using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Notifications;

/// <summary>
/// Command to trigger weekly digest email generation and sending for all eligible users
/// </summary>
public class SendWeeklyDigestCommand : ICommand<SendWeeklyDigestResult>
{
}

/// <summary>
/// Result of sending weekly digest
/// </summary>
public class SendWeeklyDigestResult
{
    /// <summary>
    /// Whether the operation was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if operation failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Total number of users processed
    /// </summary>
    public int UsersProcessed { get; set; }

    /// <summary>
    /// Number of emails successfully sent
    /// </summary>
    public int EmailsSent { get; set; }

    /// <summary>
    /// Number of failures
    /// </summary>
    public int Errors { get; set; }
}

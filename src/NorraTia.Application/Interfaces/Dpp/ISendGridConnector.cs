/*
 * Declares email operations: single, result-reporting and batch sends, template listing and
 * template sends, event lookups, address validation, suppression-list management and aggregate
 * stats.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Email connector; no connection id, so all calls run under the context's tenant: its stored
/// SendGrid key, else the configured system key.
/// </summary>
public interface ISendGridConnector
{
    Task<string> SendEmailAsync(SendGridEmailRequest request, CancellationToken ct = default);
    /// <summary>
    /// SendEmailAsync returns only a string. SendEmailWithResultAsync returns a SendGridSendResult,
    /// and SendBatchAsync returns a list of them for a list of requests.
    /// </summary>
    Task<SendGridSendResult> SendEmailWithResultAsync(SendGridEmailRequest request, CancellationToken ct = default);
    Task<List<SendGridSendResult>> SendBatchAsync(List<SendGridEmailRequest> requests, CancellationToken ct = default);

    Task<List<SendGridTemplateResponse>> GetTemplatesAsync(CancellationToken ct = default);
    Task<SendGridTemplateResponse> GetTemplateAsync(string templateId, CancellationToken ct = default);
    Task<string> SendTemplateEmailAsync(string templateId, SendGridTemplateRequest request, CancellationToken ct = default);

    /// <summary>
    /// Events can be read for one messageId, or queried more broadly through a SendGridEventQuery.
    /// </summary>
    Task<SendGridEventResponse> GetEmailEventsAsync(string messageId, CancellationToken ct = default);
    Task<List<SendGridEventResponse>> GetEventsAsync(SendGridEventQuery query, CancellationToken ct = default);

    Task<EmailValidationResponse> ValidateEmailAsync(string email, CancellationToken ct = default);

    Task<List<string>> GetSuppressedEmailsAsync(CancellationToken ct = default);
    Task AddSuppressionAsync(string email, CancellationToken ct = default);
    /// <summary>
    /// Suppression entries are added and removed by email string, and GetSuppressedEmailsAsync
    /// returns them as plain strings.
    /// </summary>
    Task RemoveSuppressionAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// Stats cover a window given as startDate and endDate DateTime values.
    /// </summary>
    Task<SendGridStatsResponse> GetStatsAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default);
}

/*
 * Calls the SendGrid v3 web API on behalf of the current tenant. It sends plain and template
 * emails, singly or in batches, reads templates, message events and daily stats, validates
 * addresses and manages suppression lists. Every HTTP call goes through a client from
 * CreateClient. That method resolves an API key through GetApiKey, using the tenant's decrypted
 * key from its DppConfigurations row or else the configured system key, and sets it as a Bearer
 * header. Requests are serialized from anonymous objects whose member names are the wire field
 * names. Responses are read as raw JsonElement trees and mapped into DTOs by the Parse helpers.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Infrastructure.Services.Dpp.Platforms;

/// <summary>
/// SendGrid Web API v3 connector with organization-specific credentials.
/// Supports email sending, templates, tracking, and suppressions per tenant.
/// </summary>
public class SendGridConnector : ISendGridConnector
{
    /// <summary>
    /// Every endpoint URL is built by appending a path to this root, so all calls target version 3
    /// of the API.
    /// </summary>
    private const string BaseUrl = "https://api.sendgrid.com/v3";
    
    /// <summary>
    /// Serves two roles. It supplies CurrentTenantId, which CreateClient uses as the default
    /// organization, and the DppConfigurations rows that hold per-organization key and sender
    /// settings. Its queries here run synchronously.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Each operation gets a fresh client from here rather than reusing one kept in a field.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Turns the stored SendGridApiKeyEncrypted value back into the plain key. If it throws,
    /// GetApiKey catches the exception and uses the system key.
    /// </summary>
    private readonly IEncryptionService _encryptionService;
    private readonly ILogger<SendGridConnector> _logger;

    public SendGridConnector(
        TenantDbContext dbContext,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        IEncryptionService encryptionService,
        ILogger<SendGridConnector> logger)
    {
        _dbContext = dbContext;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _encryptionService = encryptionService;
        _logger = logger;
    }

    /// <summary>
    /// Send a single email via SendGrid
    /// </summary>
    public async Task<string> SendEmailAsync(SendGridEmailRequest request, CancellationToken ct = default)
    {
        // The client carries the tenant's key. This throws InvalidOperationException before any
        // request when neither a tenant key nor the system key is available.
        var client = CreateClient();
        
        var payload = BuildEmailPayload(request);
        // The payload's static type is object, so System.Text.Json writes its runtime anonymous
        // type. With default options, null members such as reply_to, attachments or send_at are
        // written as JSON null rather than left out, unlike in SendTemplateEmailAsync.
        var json = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await client.PostAsync($"{BaseUrl}/mail/send", content, ct);
        
        // Only exactly 202 counts as sent. Any other status, including another 2xx code, falls
        // through to the throw below.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
        {
            // SendGrid returns 202 Accepted with the message ID in headers
            var messageId = response.Headers.TryGetValues("X-Message-Id", out var values) 
                ? values.FirstOrDefault() ?? Guid.NewGuid().ToString()
                : Guid.NewGuid().ToString();
                
            _logger.LogInformation("Sent email to {ToEmail} with message ID {MessageId}", request.ToEmail, messageId);
            // The returned value is a generated GUID rather than a SendGrid id whenever the
            // X-Message-Id header is missing or its first value is null.
            return messageId;
        }

        // The response body is read into the exception message, so the caller sees SendGrid's
        // error text along with the status code.
        var errorContent = await response.Content.ReadAsStringAsync(ct);
        throw new HttpRequestException($"SendGrid error: {response.StatusCode} - {errorContent}");
    }

    /// <summary>
    /// Send an email and return SendGrid message object with status
    /// </summary>
    public async Task<SendGridSendResult> SendEmailWithResultAsync(SendGridEmailRequest request, CancellationToken ct = default)
    {
        // Converts the throw-based contract of SendEmailAsync into a result object.
        try
        {
            var messageId = await SendEmailAsync(request, ct);
            // StatusCode is 202 here because SendEmailAsync returns only on that status.
            return new SendGridSendResult
            {
                Success = true,
                MessageId = messageId,
                StatusCode = 202
            };
        }
        catch (HttpRequestException ex)
        {
            // Any HttpRequestException maps to 500, whether SendGrid returned a different status
            // such as 400 or the request never reached it. The real status survives only inside
            // ErrorMessage. Other exceptions, such as OperationCanceledException or the
            // InvalidOperationException for a missing key, are not caught.
            return new SendGridSendResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                StatusCode = 500
            };
        }
    }

    /// <summary>
    /// Send batch of emails one by one, in chunks of up to 1000
    /// </summary>
    public async Task<List<SendGridSendResult>> SendBatchAsync(List<SendGridEmailRequest> requests, CancellationToken ct = default)
    {
        // Results are appended in request order, so results[i] belongs to requests[i]. A failed
        // send still adds an entry with Success false.
        var results = new List<SendGridSendResult>();
        
        // Chunk splits the list into groups of up to 1000, but nothing happens per chunk, so sends
        // stay strictly sequential. For example, 2500 requests give chunks of 1000, 1000 and 500
        // and 2500 calls in a row. A null list throws ArgumentNullException here.
        foreach (var chunk in requests.Chunk(1000))
        {
            foreach (var request in chunk)
            {
                // Each send creates its own client, so the database lookup and decryption in
                // GetApiKey run once per email.
                var result = await SendEmailWithResultAsync(request, ct);
                // The 10 ms pause follows every send, including the last, so 2500 emails add at
                // least 25 seconds. Cancelling the token makes the delay throw, and the results
                // gathered so far are not returned.
                results.Add(result);
                
                // Rate limiting: Add small delay between sends to avoid hitting limits
                await Task.Delay(10, ct);
            }
        }
        
        // The count logged is the number requested, not the number that succeeded.
        _logger.LogInformation("Sent batch of {Count} emails", requests.Count);
        
        return results;
    }

    /// <summary>
    /// Get all dynamic templates
    /// </summary>
    public async Task<List<SendGridTemplateResponse>> GetTemplatesAsync(CancellationToken ct = default)
    {
        var client = CreateClient();
        
        // A single request is made with page_size=100 and no further pages are fetched.
        var response = await client.GetAsync($"{BaseUrl}/templates?generations=dynamic&page_size=100", ct);
        await EnsureSuccessAsync(response, ct);
        
        // Reading into a JsonElement keeps the raw document, so field names can be probed with
        // TryGetProperty instead of being bound to a fixed type.
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var templates = new List<SendGridTemplateResponse>();
        
        // The template array is looked for under "result" first and then under "templates". If
        // neither exists, the empty list is returned. If the value found is not an array,
        // EnumerateArray throws InvalidOperationException.
        if (result.TryGetProperty("result", out var templateArray) || result.TryGetProperty("templates", out templateArray))
        {
            foreach (var t in templateArray.EnumerateArray())
            {
                templates.Add(ParseTemplateResponse(t));
            }
        }
        
        return templates;
    }

    /// <summary>
    /// Get a specific template by ID
    /// </summary>
    public async Task<SendGridTemplateResponse> GetTemplateAsync(string templateId, CancellationToken ct = default)
    {
        var client = CreateClient();
        
        // templateId is inserted into the path as given, without escaping.
        var response = await client.GetAsync($"{BaseUrl}/templates/{templateId}", ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // A template object without "id" makes ParseTemplateResponse throw KeyNotFoundException.
        return ParseTemplateResponse(result);
    }

    /// <summary>
    /// Send email using a template
    /// </summary>
    public async Task<string> SendTemplateEmailAsync(string templateId, SendGridTemplateRequest request, CancellationToken ct = default)
    {
        var client = CreateClient();
        
        // Member names of this anonymous object are the JSON field names sent. Unlike
        // BuildEmailPayload, it has no subject, content, categories or tracking_settings.
        // DynamicTemplateData sits inside the personalization, so it applies to this one
        // recipient.
        var payload = new
        {
            from = new { email = request.FromEmail, name = request.FromName },
            personalizations = new[]
            {
                new
                {
                    // One personalization holding one recipient, so each call sends one message to
                    // one address.
                    to = new[] { new { email = request.ToEmail, name = request.ToName } },
                    dynamic_template_data = request.DynamicTemplateData
                }
            },
            template_id = templateId,
            reply_to = !string.IsNullOrEmpty(request.ReplyTo) ? new { email = request.ReplyTo } : null,
            attachments = request.Attachments?.Select(a => new
            {
                content = a.Content,
                filename = a.FileName,
                type = a.Type,
                disposition = a.Disposition,
                content_id = a.ContentId
            }).ToList(),
            custom_args = request.CustomArgs,
            send_at = request.SendAt.HasValue ? ((DateTimeOffset)request.SendAt.Value).ToUnixTimeSeconds() : (long?)null
        };

        // With WhenWritingNull, a missing ReplyTo, Attachments, CustomArgs or SendAt drops out of
        // the JSON entirely. SendAt passes through DateTimeOffset to Unix seconds: a value of kind
        // Utc keeps its instant, while Local or Unspecified is read in the server's local time
        // zone.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await client.PostAsync($"{BaseUrl}/mail/send", content, ct);
        
        // Follows the same 202-only rule and the same GUID fallback for a missing X-Message-Id as
        // SendEmailAsync.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
        {
            var messageId = response.Headers.TryGetValues("X-Message-Id", out var values) 
                ? values.FirstOrDefault() ?? Guid.NewGuid().ToString()
                : Guid.NewGuid().ToString();
                
            _logger.LogInformation("Sent template email {TemplateId} to {ToEmail}", templateId, request.ToEmail);
            return messageId;
        }

        var errorContent = await response.Content.ReadAsStringAsync(ct);
        throw new HttpRequestException($"SendGrid error: {response.StatusCode} - {errorContent}");
    }

    /// <summary>
    /// Get email events/status
    /// </summary>
    public async Task<SendGridEventResponse> GetEmailEventsAsync(string messageId, CancellationToken ct = default)
    {
        var client = CreateClient();
        
        // messageId is placed in the path unescaped. The single message object returned goes
        // through the same mapping as each entry from GetEventsAsync.
        var response = await client.GetAsync($"{BaseUrl}/messages/{messageId}", ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return ParseEventResponse(result);
    }

    /// <summary>
    /// Get all events with filtering
    /// </summary>
    public async Task<List<SendGridEventResponse>> GetEventsAsync(SendGridEventQuery query, CancellationToken ct = default)
    {
        var client = CreateClient();
        
        // limit is always sent, even when the query leaves it at 0 or at its default.
        var queryParams = new List<string> { $"limit={query.Limit}" };
        if (!string.IsNullOrEmpty(query.MessageId)) queryParams.Add($"msg_id={query.MessageId}");
        // Only the email is escaped, so a plus sign in it becomes %2B and is not read as a space.
        // msg_id and the event names are appended as given.
        if (!string.IsNullOrEmpty(query.Email)) queryParams.Add($"to_email={Uri.EscapeDataString(query.Email)}");
        // Events are joined with commas, so ["open", "click"] becomes events=open,click. A null or
        // empty list adds nothing.
        if (query.Events?.Count > 0) queryParams.Add($"events={string.Join(",", query.Events)}");
        // The yyyy-MM-dd format drops the time of day, so both bounds are whole days.
        if (query.StartDate.HasValue) queryParams.Add($"start_date={query.StartDate.Value:yyyy-MM-dd}");
        if (query.EndDate.HasValue) queryParams.Add($"end_date={query.EndDate.Value:yyyy-MM-dd}");
        
        var url = $"{BaseUrl}/messages?{string.Join("&", queryParams)}";
        
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var events = new List<SendGridEventResponse>();
        
        // Only entries under "messages" are read. A response without that field yields an empty
        // list rather than an error.
        if (result.TryGetProperty("messages", out var messages))
        {
            foreach (var msg in messages.EnumerateArray())
            {
                events.Add(ParseEventResponse(msg));
            }
        }
        
        return events;
    }

    /// <summary>
    /// Validate email address (SendGrid Email Validation API)
    /// </summary>
    public async Task<EmailValidationResponse> ValidateEmailAsync(string email, CancellationToken ct = default)
    {
        var client = CreateClient();
        
        // The member named email serializes as "email", and source is fixed to "api".
        var payload = new { email, source = "api" };
        var json = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await client.PostAsync($"{BaseUrl}/validations/email", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // GetProperty throws KeyNotFoundException when the response has no "result" object.
        var resultObj = result.GetProperty("result");
        
        // IsValid is true only for the exact, case-sensitive verdict "Valid". When verdict is
        // absent, it stays a default element whose ValueKind is Undefined, and Verdict becomes
        // null. Email falls back to the address passed in. In Checks, DomainExists and
        // HasMxRecords both read checks.domain.has_mx_or_a_record, and IsFreeEmail reads the
        // "additional" section found for IsDisposable.
        return new EmailValidationResponse
        {
            IsValid = resultObj.TryGetProperty("verdict", out var verdict) && verdict.GetString() == "Valid",
            Verdict = verdict.ValueKind != JsonValueKind.Undefined ? verdict.GetString() : null,
            Score = resultObj.TryGetProperty("score", out var score) ? score.GetDecimal() : null,
            Email = resultObj.TryGetProperty("email", out var em) ? em.GetString() : email,
            LocalPart = resultObj.TryGetProperty("local", out var local) ? local.GetString() : null,
            Domain = resultObj.TryGetProperty("host", out var host) ? host.GetString() : null,
            Suggestion = resultObj.TryGetProperty("suggestion", out var sugg) ? sugg.GetString() : null,
            Checks = new EmailValidationChecks
            {
                DomainExists = resultObj.TryGetProperty("checks", out var checks) 
                    && checks.TryGetProperty("domain", out var domain) 
                    && domain.TryGetProperty("has_mx_or_a_record", out var syntax) 
                    && syntax.GetBoolean(),
                HasMxRecords = checks.TryGetProperty("domain", out var d) 
                    && d.TryGetProperty("has_mx_or_a_record", out var mx) 
                    && mx.GetBoolean(),
                IsDisposable = checks.TryGetProperty("additional", out var add) 
                    && add.TryGetProperty("is_disposable_address", out var disp) 
                    && disp.GetBoolean(),
                IsFreeEmail = add.TryGetProperty("is_free_email_host", out var free) 
                    && free.GetBoolean(),
                HasValidSyntax = checks.TryGetProperty("local", out var loc) 
                    && loc.TryGetProperty("is_valid_local_part", out var valid) 
                    && valid.GetBoolean()
            }
        };
    }

    /// <summary>
    /// Get suppressed emails (unsubscribes, bounces, spam reports)
    /// </summary>
    public async Task<List<string>> GetSuppressedEmailsAsync(CancellationToken ct = default)
    {
        var client = CreateClient();
        // Addresses from all three lists are gathered here, and duplicates are removed at the end.
        var suppressedEmails = new List<string>();
        
        // Get global unsubscribes
        var unsubscribeResponse = await client.GetAsync($"{BaseUrl}/suppression/unsubscribes?limit=500", ct);
        // A failed status for any list is skipped without an error, so the result can lack that
        // list entirely. Network failures from GetAsync still throw. Each list is read once with
        // limit=500 and no paging.
        if (unsubscribeResponse.IsSuccessStatusCode)
        {
            var unsubscribes = await unsubscribeResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
            foreach (var u in unsubscribes.EnumerateArray())
            {
                if (u.TryGetProperty("email", out var email))
                {
                    // Entries without an "email" field are skipped.
                    suppressedEmails.Add(email.GetString()!);
                }
            }
        }
        
        // Get bounces
        var bounceResponse = await client.GetAsync($"{BaseUrl}/suppression/bounces?limit=500", ct);
        if (bounceResponse.IsSuccessStatusCode)
        {
            var bounces = await bounceResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
            foreach (var b in bounces.EnumerateArray())
            {
                if (b.TryGetProperty("email", out var email))
                {
                    suppressedEmails.Add(email.GetString()!);
                }
            }
        }
        
        // Get spam reports
        var spamResponse = await client.GetAsync($"{BaseUrl}/suppression/spam_reports?limit=500", ct);
        if (spamResponse.IsSuccessStatusCode)
        {
            var spamReports = await spamResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
            foreach (var s in spamReports.EnumerateArray())
            {
                if (s.TryGetProperty("email", out var email))
                {
                    suppressedEmails.Add(email.GetString()!);
                }
            }
        }
        
        // Distinct uses the default string equality, which is case-sensitive. The same address
        // found in both bounces and spam reports appears once, but two spellings differing only in
        // letter case are both kept.
        return suppressedEmails.Distinct().ToList();
    }

    /// <summary>
    /// Add email to suppression list
    /// </summary>
    public async Task AddSuppressionAsync(string email, CancellationToken ct = default)
    {
        var client = CreateClient();
        
        // recipient_emails takes an array, here holding exactly one address.
        var payload = new
        {
            recipient_emails = new[] { email }
        };
        var json = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        
        // The address goes into the global suppression list. Any non-success status throws through
        // EnsureSuccessAsync before the log line runs.
        var response = await client.PostAsync($"{BaseUrl}/asm/suppressions/global", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        _logger.LogInformation("Added suppression for {Email}", email);
    }

    /// <summary>
    /// Remove email from suppression list
    /// </summary>
    public async Task RemoveSuppressionAsync(string email, CancellationToken ct = default)
    {
        // One client serves all four deletes. They run one after another and their responses are
        // not checked, so an address absent from one list does not stop removal from the next.
        // Only a network failure or cancellation throws.
        var client = CreateClient();
        
        // Remove from global suppressions, bounces, spam reports and unsubscribes
        await client.DeleteAsync($"{BaseUrl}/asm/suppressions/global/{Uri.EscapeDataString(email)}", ct);
        await client.DeleteAsync($"{BaseUrl}/suppression/bounces/{Uri.EscapeDataString(email)}", ct);
        await client.DeleteAsync($"{BaseUrl}/suppression/spam_reports/{Uri.EscapeDataString(email)}", ct);
        await client.DeleteAsync($"{BaseUrl}/suppression/unsubscribes/{Uri.EscapeDataString(email)}", ct);
        
        // This log line runs even when SendGrid rejected some or all of the deletes.
        _logger.LogInformation("Removed suppressions for {Email}", email);
    }

    /// <summary>
    /// Get email statistics
    /// </summary>
    public async Task<SendGridStatsResponse> GetStatsAsync(DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        var client = CreateClient();
        
        // Only the calendar day of each bound is sent, and aggregated_by=day asks for one entry
        // per day in the range.
        var url = $"{BaseUrl}/stats?start_date={startDate:yyyy-MM-dd}&end_date={endDate:yyyy-MM-dd}&aggregated_by=day";
        
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Each counter starts from the DTO's initial value and is summed over every day and every
        // stats entry within a day.
        var stats = new SendGridStatsResponse();
        
        // Aggregate stats from all days
        foreach (var day in result.EnumerateArray())
        {
            if (day.TryGetProperty("stats", out var statsArray))
            {
                foreach (var s in statsArray.EnumerateArray())
                {
                    if (s.TryGetProperty("metrics", out var metrics))
                    {
                        // A missing metric adds 0. For example, two days with delivered 3 and 5
                        // give Delivered 8. GetInt32 throws if a value is not a number or does not
                        // fit an int.
                        stats.Requests += metrics.TryGetProperty("requests", out var req) ? req.GetInt32() : 0;
                        stats.Delivered += metrics.TryGetProperty("delivered", out var del) ? del.GetInt32() : 0;
                        stats.Opens += metrics.TryGetProperty("opens", out var op) ? op.GetInt32() : 0;
                        stats.UniqueOpens += metrics.TryGetProperty("unique_opens", out var uop) ? uop.GetInt32() : 0;
                        stats.Clicks += metrics.TryGetProperty("clicks", out var cl) ? cl.GetInt32() : 0;
                        stats.UniqueClicks += metrics.TryGetProperty("unique_clicks", out var ucl) ? ucl.GetInt32() : 0;
                        stats.Bounces += metrics.TryGetProperty("bounces", out var bo) ? bo.GetInt32() : 0;
                        stats.SpamReports += metrics.TryGetProperty("spam_reports", out var sp) ? sp.GetInt32() : 0;
                        stats.Unsubscribes += metrics.TryGetProperty("unsubscribes", out var uns) ? uns.GetInt32() : 0;
                    }
                }
            }
        }
        
        return stats;
    }

    /// <summary>
    /// Create an authenticated HTTP client with SendGrid API key.
    /// Uses the organization-specific key of organizationId, or of the context's tenant when none is
    /// given, otherwise falls back to system key.
    /// </summary>
    private HttpClient CreateClient(Guid? organizationId = null)
    {
        // Every public operation calls this without an organization id, so they all authenticate
        // as the context's tenant: with its stored key, else the "SendGrid:ApiKey" configuration
        // value, or throw InvalidOperationException when both are missing or empty.
        var apiKey = GetApiKey(organizationId ?? _dbContext.CurrentTenantId);
        // IHttpClientFactory returns a new HttpClient on each call, so the Authorization header
        // set here does not carry over to clients made for other calls or tenants. The "SendGrid"
        // name selects whatever settings are registered under that name.
        var client = _httpClientFactory.CreateClient("SendGrid");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        return client;
    }

    /// <summary>
    /// Get the SendGrid API key - prefers organization-specific key, falls back to system key.
    /// </summary>
    private string GetApiKey(Guid? organizationId)
    {
        // Try organization-specific key first
        if (organizationId.HasValue)
        {
            // A synchronous query runs on every client creation. AsNoTracking keeps the row out of
            // the change tracker. If several rows share the organization, the first one returned
            // is used.
            var dppConfig = _dbContext.DppConfigurations
                .AsNoTracking()
                .FirstOrDefault(c => c.OrganizationId == organizationId.Value);
            
            // A missing row, or a null or empty encrypted value, skips straight to the system key.
            if (dppConfig is { SendGridApiKeyEncrypted: not null and not "" })
            {
                try
                {
                    var decryptedKey = _encryptionService.Decrypt(dppConfig.SendGridApiKeyEncrypted);
                    // An empty decryption result is treated like no key and also falls through,
                    // but without the warning that a throw logs.
                    if (!string.IsNullOrEmpty(decryptedKey))
                    {
                        _logger.LogDebug("Using organization-specific SendGrid API key for org {OrganizationId}", organizationId);
                        return decryptedKey;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from Decrypt is logged and swallowed. An organization whose
                    // stored key cannot be decrypted therefore sends with SendGrid:ApiKey when
                    // that is set, instead of failing.
                    _logger.LogWarning(ex, "Failed to decrypt org SendGrid key for {OrganizationId}, falling back to system", organizationId);
                }
            }
        }
        
        // Fall back to system key
        var systemKey = _configuration["SendGrid:ApiKey"];
        // An empty configured value counts as missing. The throw below follows when the
        // organization path produced nothing and the setting is absent or blank.
        if (!string.IsNullOrEmpty(systemKey))
        {
            return systemKey;
        }
        
        // No keys configured - throw error
        throw new InvalidOperationException("SendGrid API key not configured. Organizations must configure their own SendGrid API key in DPP Settings.");
    }

    /// <summary>
    /// Get the default sender email for an organization (or system default).
    /// </summary>
    public string GetDefaultFromEmail(Guid? organizationId = null)
    {
        // Nothing in this class calls this method or GetDefaultFromName. The send methods use
        // FromEmail and FromName from the request exactly as given.
        if (organizationId.HasValue)
        {
            var dppConfig = _dbContext.DppConfigurations
                .AsNoTracking()
                .FirstOrDefault(c => c.OrganizationId == organizationId.Value);
            
            // Only a non-empty SenderEmail is used. Null or empty falls back to configuration.
            if (dppConfig?.SenderEmail is { Length: > 0 })
            {
                return dppConfig.SenderEmail;
            }
        }
        
        // The ?? only covers a missing setting, so a setting that is present but empty is returned
        // as an empty string.
        return _configuration["SendGrid:FromEmail"] ?? "noreply@mailer.example";
    }

    /// <summary>
    /// Get the default sender name for an organization (or system default).
    /// </summary>
    public string GetDefaultFromName(Guid? organizationId = null)
    {
        if (organizationId.HasValue)
        {
            var dppConfig = _dbContext.DppConfigurations
                .AsNoTracking()
                .FirstOrDefault(c => c.OrganizationId == organizationId.Value);
            
            // Follows the same rule as GetDefaultFromEmail: a non-empty SenderName first, then the
            // configured name, then the fixed default.
            if (dppConfig?.SenderName is { Length: > 0 })
            {
                return dppConfig.SenderName;
            }
        }
        
        return _configuration["SendGrid:FromName"] ?? "NorraTia";
    }

    /// <summary>
    /// Check if organization has valid SendGrid credentials configured.
    /// </summary>
    public bool HasOrgCredentials(Guid organizationId)
    {
        var dppConfig = _dbContext.DppConfigurations
            .AsNoTracking()
            .FirstOrDefault(c => c.OrganizationId == organizationId);
        
        // True for a row whose stored encrypted key is non-null and non-empty. The value is not
        // decrypted, so GetApiKey may still fall back to the system key for an organization that
        // passes this check.
        return dppConfig is { SendGridApiKeyEncrypted.Length: > 0 };
    }

    /// <summary>
    /// Any 2xx status passes. Otherwise the body is read into the exception message, whose
    /// "SendGrid API error" prefix differs from the text thrown by the two send methods.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"SendGrid API error: {response.StatusCode} - {content}");
        }
    }

    private static object BuildEmailPayload(SendGridEmailRequest request)
    {
        // In content, PlainTextContent comes before HtmlContent and a null part is dropped. With
        // only HTML the array has one entry, and with neither it is empty. tracking_settings is
        // always sent, with open and click tracking taken from TrackOpens and TrackClicks.
        return new
        {
            from = new { email = request.FromEmail, name = request.FromName },
            personalizations = new[]
            {
                new
                {
                    // Subject sits in the personalization, beside the single To address.
                    to = new[] { new { email = request.ToEmail, name = request.ToName } },
                    subject = request.Subject
                }
            },
            content = new[]
            {
                request.PlainTextContent != null ? new { type = "text/plain", value = request.PlainTextContent } : null,
                request.HtmlContent != null ? new { type = "text/html", value = request.HtmlContent } : null
            }.Where(c => c != null).ToArray(),
            reply_to = !string.IsNullOrEmpty(request.ReplyTo) ? new { email = request.ReplyTo } : null,
            attachments = request.Attachments?.Select(a => new
            {
                content = a.Content,
                filename = a.FileName,
                type = a.Type,
                disposition = a.Disposition,
                content_id = a.ContentId
            }).ToList(),
            custom_args = request.CustomArgs,
            categories = request.Categories,
            send_at = request.SendAt.HasValue ? ((DateTimeOffset)request.SendAt.Value).ToUnixTimeSeconds() : (long?)null,
            tracking_settings = new
            {
                open_tracking = new { enable = request.TrackOpens },
                click_tracking = new { enable = request.TrackClicks }
            }
        };
    }

    private static SendGridTemplateResponse ParseTemplateResponse(JsonElement json)
    {
        // A missing "id" throws KeyNotFoundException, a missing name becomes empty, and generation
        // defaults to "dynamic". UpdatedAt uses DateTime.Parse in the current culture, which
        // converts a time carrying a zone designator to local time. When the field is absent,
        // UpdatedAt is UtcNow instead.
        var template = new SendGridTemplateResponse
        {
            Id = json.GetProperty("id").GetString()!,
            Name = json.TryGetProperty("name", out var name) ? name.GetString()! : string.Empty,
            Generation = json.TryGetProperty("generation", out var gen) ? gen.GetString()! : "dynamic",
            UpdatedAt = json.TryGetProperty("updated_at", out var updated) 
                ? DateTime.Parse(updated.GetString()!) 
                : DateTime.UtcNow
        };
        
        // Versions is assigned only when the JSON has "versions". Otherwise it keeps whatever
        // value the DTO gives it.
        if (json.TryGetProperty("versions", out var versions))
        {
            template.Versions = new List<SendGridTemplateVersion>();
            foreach (var v in versions.EnumerateArray())
            {
                // Each version must have an "id". Active is true only when "active" is the number
                // 1.
                template.Versions.Add(new SendGridTemplateVersion
                {
                    Id = v.GetProperty("id").GetString()!,
                    Name = v.TryGetProperty("name", out var vname) ? vname.GetString()! : string.Empty,
                    Active = v.TryGetProperty("active", out var active) && active.GetInt32() == 1,
                    Subject = v.TryGetProperty("subject", out var subject) ? subject.GetString() : null
                });
            }
        }
        
        return template;
    }

    private static SendGridEventResponse ParseEventResponse(JsonElement json)
    {
        // Event comes from "status" and Timestamp from "last_event_time", falling back to an empty
        // string and UtcNow. Url becomes the literal "click" whenever "clicks_count" exists,
        // whatever its value, and UserAgent is always null.
        return new SendGridEventResponse
        {
            MessageId = json.TryGetProperty("msg_id", out var msgId) ? msgId.GetString()! : string.Empty,
            Email = json.TryGetProperty("to_email", out var email) ? email.GetString()! : string.Empty,
            Event = json.TryGetProperty("status", out var status) ? status.GetString()! : string.Empty,
            Timestamp = json.TryGetProperty("last_event_time", out var time) 
                ? DateTime.Parse(time.GetString()!) 
                : DateTime.UtcNow,
            Url = json.TryGetProperty("clicks_count", out _) ? "click" : null,
            Reason = json.TryGetProperty("reason", out var reason) ? reason.GetString() : null,
            IpAddress = json.TryGetProperty("originating_ip", out var ip) ? ip.GetString() : null,
            UserAgent = null
        };
    }
}

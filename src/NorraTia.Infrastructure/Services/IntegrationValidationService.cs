/*
 * Checks credentials and addresses for outside integrations and turns each outcome into an
 * IntegrationValidationResult: either a failure message, or a success carrying a metadata
 * dictionary. The Stripe check calls the Stripe.net account service. The Gemini check sends one
 * HTTP GET through a client from the injected factory. The JMRI check opens a TCP connection and
 * then probes an HTTP JSON path through a private helper, whose result is merged into its
 * metadata. The webhook check is synchronous and only parses the URL, and each public method
 * catches its own exceptions so callers get a result rather than an exception.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services;
using Stripe;
using System.Net.Http;
using System.Net.Sockets;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for validating external integration configurations (Stripe, Gemini, JMRI)
/// </summary>
public class IntegrationValidationService : IIntegrationValidationService
{
    /// <summary>
    /// Source of the HttpClient instances that the Gemini and JMRI HTTP checks create on each call;
    /// no client is kept on the instance.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<IntegrationValidationService> _logger;

    public IntegrationValidationService(
        IHttpClientFactory httpClientFactory,
        ILogger<IntegrationValidationService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Validates in up to three steps: local checks of the key, a request for the account with no
    /// id, and then, when connectAccountId is not blank, a request for that account. The metadata
    /// collects fields from both accounts.
    /// </summary>
    public async Task<IntegrationValidationResult> ValidateStripeAsync(
        string apiKey,
        string? connectAccountId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return IntegrationValidationResult.Failure("Stripe API key is required");
            }

            // Validate key format
            if (!apiKey.StartsWith("sk_", StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case, so "SK_..." passes, while any other prefix fails
                // here without a network call.
                return IntegrationValidationResult.Failure("Invalid Stripe API key format. Must start with 'sk_'");
            }

            // Test the API key by making a simple API call
            var client = new StripeClient(apiKey);
            // Both lookups share this service, so the connected account is fetched with the same
            // key.
            var accountService = new AccountService(client);

            // Try to retrieve account info
            var account = await accountService.GetAsync(null, cancellationToken: cancellationToken);

            if (account == null)
            {
                return IntegrationValidationResult.Failure("Failed to retrieve Stripe account");
            }

            // A missing business name, country or currency becomes "N/A", so those entries never
            // hold null.
            var metadata = new Dictionary<string, object>
            {
                { "AccountId", account.Id },
                { "AccountName", account.BusinessProfile?.Name ?? "N/A" },
                { "ChargesEnabled", account.ChargesEnabled },
                { "PayoutsEnabled", account.PayoutsEnabled },
                { "Country", account.Country ?? "N/A" },
                { "Currency", account.DefaultCurrency ?? "N/A" }
            };

            // Test connected account if provided
            if (!string.IsNullOrWhiteSpace(connectAccountId))
            {
                // A StripeException here returns a message naming the connected account before the
                // outer handler can see it. A valid key with a bad connected id therefore still
                // fails the whole check.
                try
                {
                    var connectedAccount = await accountService.GetAsync(connectAccountId, cancellationToken: cancellationToken);

                    if (connectedAccount == null)
                    {
                        return IntegrationValidationResult.Failure($"Connected account '{connectAccountId}' not found");
                    }

                    metadata.Add("ConnectAccountId", connectedAccount.Id);
                    metadata.Add("ConnectAccountChargesEnabled", connectedAccount.ChargesEnabled);
                    metadata.Add("ConnectAccountPayoutsEnabled", connectedAccount.PayoutsEnabled);
                }
                catch (StripeException connectEx)
                {
                    return IntegrationValidationResult.Failure($"Invalid connected account: {connectEx.Message}");
                }
            }

            _logger.LogInformation(
                "Stripe API key validated successfully for account {AccountId}",
                account.Id);

            return IntegrationValidationResult.Success(metadata);
        }
        catch (StripeException stripeEx)
        {
            _logger.LogWarning(stripeEx, "Stripe API key validation failed");
            // Stripe errors from the first account request end here, with the library's message
            // passed through.
            return IntegrationValidationResult.Failure($"Stripe validation failed: {stripeEx.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error validating Stripe API key");
            return IntegrationValidationResult.Failure($"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends one GET to the models endpoint and sorts the response into three cases. A 2xx status
    /// is a success, 401 or 403 is a key failure, and any other status is a failure naming that
    /// status.
    /// </summary>
    public async Task<IntegrationValidationResult> ValidateGeminiAsync(
        string apiKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return IntegrationValidationResult.Failure("Gemini API key is required");
            }

            // Test the API key by calling a simple model list endpoint
            var httpClient = _httpClientFactory.CreateClient();
            // Ten-second limit for this client; when it expires, HttpClient raises
            // TaskCanceledException, which is handled below.
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            var url = $"https://generativelanguage.googleapis.com/v1beta/models?key={apiKey}";

            var response = await httpClient.GetAsync(url, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);

                var metadata = new Dictionary<string, object>
                {
                    { "ApiKeyValid", true },
                    { "StatusCode", (int)response.StatusCode }
                };

                // Check if we got model list
                if (content.Contains("\"models\"", StringComparison.OrdinalIgnoreCase))
                {
                    // Added only when the body contains the quoted text "models" in any case. A
                    // 2xx body without it still counts as success, just without this entry.
                    metadata.Add("ModelsAvailable", true);
                }

                _logger.LogInformation("Gemini API key validated successfully");
                return IntegrationValidationResult.Success(metadata);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                     response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return IntegrationValidationResult.Failure("Invalid Gemini API key or insufficient permissions");
            }
            else
            {
                // The body is read only for the log; the caller's message carries only the status.
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning(
                    "Gemini API key validation failed with status {StatusCode}: {Error}",
                    response.StatusCode,
                    errorContent);
                return IntegrationValidationResult.Failure($"Gemini API returned status {response.StatusCode}");
            }
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogWarning(httpEx, "HTTP request failed during Gemini API validation");
            return IntegrationValidationResult.Failure($"Network error: {httpEx.Message}");
        }
        catch (TaskCanceledException)
        {
            // Catches both the client's ten-second timeout and cancellation of the caller's token,
            // and reports both as a timeout.
            _logger.LogWarning("Gemini API validation timed out");
            return IntegrationValidationResult.Failure("Request timed out. Please check your network connection.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error validating Gemini API key");
            return IntegrationValidationResult.Failure($"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// Succeeds once a TCP connection opens within timeoutSeconds. The HTTP probe that follows only
    /// adds metadata and never turns the result into a failure.
    /// </summary>
    public async Task<IntegrationValidationResult> ValidateJmriAsync(
        string endpoint,
        int port,
        int timeoutSeconds = 5,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return IntegrationValidationResult.Failure("JMRI endpoint is required");
            }

            // Example: 0 and 65536 fail here, while 1 and 65535 pass.
            if (port <= 0 || port > 65535)
            {
                return IntegrationValidationResult.Failure("JMRI port must be between 1 and 65535");
            }

            // Remove protocol if present
            endpoint = endpoint.Replace("http://", "").Replace("https://", "").Trim();

            // Test TCP connectivity
            using var tcpClient = new TcpClient();

            var connectTask = tcpClient.ConnectAsync(endpoint, port, cancellationToken).AsTask();
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), cancellationToken);

            var completedTask = await Task.WhenAny(connectTask, timeoutTask);

            // With the default of 5, a host that neither accepts nor refuses within five seconds
            // lands here.
            if (completedTask == timeoutTask)
            {
                return IntegrationValidationResult.Failure(
                    $"Connection to {endpoint}:{port} timed out after {timeoutSeconds} seconds");
            }

            // WhenAny does not rethrow a faulted connect. A refused connection that finishes
            // before the delay therefore reaches this Connected check rather than the catch
            // blocks.
            if (!tcpClient.Connected)
            {
                return IntegrationValidationResult.Failure($"Failed to connect to {endpoint}:{port}");
            }

            _logger.LogInformation("Successfully connected to JMRI endpoint {Endpoint}:{Port}", endpoint, port);

            // Optionally, try to test HTTP endpoint (JMRI JSON API)
            var httpTestResult = await TestJmriHttpEndpointAsync(endpoint, port, cancellationToken);

            var metadata = new Dictionary<string, object>
            {
                { "TcpConnectivitySuccess", true },
                { "Endpoint", endpoint },
                { "Port", port },
                { "HttpAvailable", httpTestResult.IsValid }
            };

            // Probe keys get a prefix, so StatusCode becomes Http_StatusCode and JsonApiAvailable
            // becomes Http_JsonApiAvailable, and they cannot overwrite the TCP entries. A failed
            // probe adds only HttpAvailable as false.
            if (httpTestResult.IsValid)
            {
                foreach (var kvp in httpTestResult.Metadata)
                {
                    metadata[$"Http_{kvp.Key}"] = kvp.Value;
                }
            }

            return IntegrationValidationResult.Success(metadata);
        }
        catch (SocketException socketEx)
        {
            _logger.LogWarning(socketEx, "Socket error connecting to JMRI endpoint {Endpoint}:{Port}", endpoint, port);
            return IntegrationValidationResult.Failure($"Connection failed: {socketEx.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error validating JMRI endpoint {Endpoint}:{Port}", endpoint, port);
            return IntegrationValidationResult.Failure($"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// Optionally test JMRI HTTP/JSON API endpoint
    /// </summary>
    private async Task<IntegrationValidationResult> TestJmriHttpEndpointAsync(
        string endpoint,
        int port,
        CancellationToken cancellationToken)
    {
        // Sends a plain HTTP GET to /json/ on the same host and port with a five-second limit. Any
        // non-2xx status or exception becomes a failure, so ValidateJmriAsync never receives an
        // exception from here.
        try
        {
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(5);

            var testUrl = $"http://{endpoint}:{port}/json/";

            var response = await httpClient.GetAsync(testUrl, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var metadata = new Dictionary<string, object>
                {
                    { "StatusCode", (int)response.StatusCode },
                    { "JsonApiAvailable", true }
                };

                _logger.LogInformation("JMRI HTTP endpoint validated successfully at {Url}", testUrl);
                return IntegrationValidationResult.Success(metadata);
            }

            return IntegrationValidationResult.Failure($"HTTP endpoint returned status {response.StatusCode}");
        }
        catch (Exception ex)
        {
            // This is optional, so we just log debug and return failure silently
            _logger.LogDebug(ex, "JMRI HTTP endpoint test failed (this is optional)");
            // Logged only at debug level because the caller treats this result as optional.
            return IntegrationValidationResult.Failure($"HTTP not available: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks only the string's form, with no network request: it must be an absolute URI with an
    /// http or https scheme.
    /// </summary>
    public IntegrationValidationResult ValidateWebhookUrl(string webhookUrl)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(webhookUrl))
            {
                return IntegrationValidationResult.Failure("Webhook URL is required");
            }

            // Validate URL format
            if (!Uri.TryCreate(webhookUrl, UriKind.Absolute, out var uri))
            {
                // Relative strings such as "/hooks/in" fail TryCreate with UriKind.Absolute and
                // end here.
                return IntegrationValidationResult.Failure("Invalid URL format");
            }

            // Ensure HTTP or HTTPS
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return IntegrationValidationResult.Failure("Webhook URL must use HTTP or HTTPS protocol");
            }

            var metadata = new Dictionary<string, object>
            {
                { "Scheme", uri.Scheme },
                { "Host", uri.Host },
                { "IsSecure", uri.Scheme == Uri.UriSchemeHttps }
            };

            // Warn if using HTTP instead of HTTPS
            if (uri.Scheme == Uri.UriSchemeHttp)
            {
                // An http URL still succeeds. It only gains a logged warning and a SecurityWarning
                // entry, and IsSecure is false.
                _logger.LogWarning("Webhook URL uses insecure HTTP protocol: {Url}", webhookUrl);
                metadata.Add("SecurityWarning", "HTTP is not secure. Consider using HTTPS.");
            }

            return IntegrationValidationResult.Success(metadata);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating webhook URL {Url}", webhookUrl);
            return IntegrationValidationResult.Failure($"Validation error: {ex.Message}");
        }
    }
}

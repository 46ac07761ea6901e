using Azure;
using Azure.AI.ContentSafety;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services
{
    /// <summary>
    /// Azure Content Safety service for text and image moderation
    /// Calls Azure Cognitive Services Content Safety API
    /// </summary>
    public class AzureContentSafetyService
    {
        private readonly ContentSafetyClient? _client;
        private readonly ILogger<AzureContentSafetyService> _logger;
        private readonly bool _isEnabled;

        public AzureContentSafetyService(
            IConfiguration configuration,
            ILogger<AzureContentSafetyService> logger)
        {
            _logger = logger;

            var endpoint = configuration["Azure:ContentSafety:Endpoint"];
            var key = configuration["Azure:ContentSafety:Key"];

            // Both values must be non-empty for the client to be built. Otherwise every analyze
            // call returns null without making a request.
            _isEnabled = !string.IsNullOrEmpty(endpoint) && !string.IsNullOrEmpty(key);

            if (_isEnabled)
            {
                try
                {
                    _client = new ContentSafetyClient(new Uri(endpoint!), new AzureKeyCredential(key!));
                    _logger.LogInformation("Azure Content Safety client initialized successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to initialize Azure Content Safety client");
                    // A malformed endpoint makes new Uri throw here. The service then stays
                    // disabled for its whole lifetime instead of failing at startup.
                    _isEnabled = false;
                }
            }
            else
            {
                _logger.LogWarning("Azure Content Safety is disabled (missing endpoint or key)");
            }
        }

        /// <summary>
        /// Analyze text content for toxicity, hate speech, violence, etc.
        /// </summary>
        /// <param name="text">Text to analyze</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Toxicity score (0.0 to 1.0) where higher = more toxic, or null if service unavailable</returns>
        public virtual async Task<decimal?> AnalyzeTextAsync(string text, CancellationToken cancellationToken = default)
        {
            // The _client null check also covers the case where construction failed and _isEnabled
            // was reset.
            if (!_isEnabled || _client == null)
            {
                // Return null if service is disabled
                return null;
            }

            try
            {
                var request = new AnalyzeTextOptions(text);
                // Cancellation surfaces as an exception, which the general catch below turns into
                // null instead of passing it on.
                var response = await _client.AnalyzeTextAsync(request, cancellationToken);

                // A null response is treated as "no result" (null), which is kept distinct from a
                // score of 0.
                if (response?.Value == null)
                {
                    return null;
                }

                // Calculate maximum toxicity score across all categories
                // Azure returns severity levels: 0 (safe), 2 (low), 4 (medium), 6 (high)
                decimal maxToxicityScore = 0m;

                if (response.Value.CategoriesAnalysis != null)
                {
                    // An empty category list, or one whose entries all lack a severity, yields 0
                    // rather than null, which reads as "clean" to callers.
                    foreach (var category in response.Value.CategoriesAnalysis)
                    {
                        if (category.Severity.HasValue)
                        {
                            // Normalize severity (0-6) to 0.0-1.0 scale
                            decimal normalizedScore = category.Severity.Value / 6.0m;
                            // The overall score is the worst single category, not a sum, so one
                            // high category is enough to give a high score even when the others
                            // are 0.
                            maxToxicityScore = Math.Max(maxToxicityScore, normalizedScore);
                        }
                    }
                }

                _logger.LogInformation("Content analyzed: Toxicity={Toxicity}", maxToxicityScore);
                return maxToxicityScore;
            }
            catch (RequestFailedException ex)
            {
                // Service-side failures are logged as warnings and unexpected exceptions as
                // errors. Either way the caller gets null, so it can't tell a failure from the
                // service being disabled.
                _logger.LogWarning(ex, "Azure Content Safety API request failed: {Message}", ex.Message);
                // Return null on API failure
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing text with Azure Content Safety");
                return null;
            }
        }

        /// <summary>
        /// Analyze image content for adult content, violence, hate symbols, etc.
        /// </summary>
        /// <param name="imageStream">Image stream to analyze</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Toxicity score (0.0 to 1.0) where higher = more toxic, or null if service unavailable</returns>
        public virtual async Task<decimal?> AnalyzeImageAsync(Stream imageStream, CancellationToken cancellationToken = default)
        {
            if (!_isEnabled || _client == null)
            {
                // Return null if service is disabled
                return null;
            }

            try
            {
                // BinaryData.FromStream reads from the stream's current position to its end, so a
                // caller that has already read part of the stream sends only the rest.
                var imageData = new ContentSafetyImageData(BinaryData.FromStream(imageStream));
                var request = new AnalyzeImageOptions(imageData);
                var response = await _client.AnalyzeImageAsync(request, cancellationToken);

                if (response?.Value == null)
                {
                    return null;
                }

                // Calculate maximum toxicity score across all categories
                decimal maxToxicityScore = 0m;

                if (response.Value.CategoriesAnalysis != null)
                {
                    foreach (var category in response.Value.CategoriesAnalysis)
                    {
                        if (category.Severity.HasValue)
                        {
                            // Normalize severity (0-6) to 0.0-1.0 scale
                            decimal normalizedScore = category.Severity.Value / 6.0m;
                            maxToxicityScore = Math.Max(maxToxicityScore, normalizedScore);
                        }
                    }
                }

                _logger.LogInformation("Image analyzed: Toxicity={Toxicity}", maxToxicityScore);
                return maxToxicityScore;
            }
            catch (RequestFailedException ex)
            {
                _logger.LogWarning(ex, "Azure Content Safety API request failed: {Message}", ex.Message);
                // Return null on API failure
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing image with Azure Content Safety");
                return null;
            }
        }

        /// <summary>
        /// Check if the service is enabled and properly configured
        /// </summary>
        public virtual bool IsEnabled => _isEnabled;
    }
}

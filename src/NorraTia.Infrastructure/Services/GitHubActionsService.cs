/*
 * Starts GitHub Actions workflows and reads their recent runs through the GitHub REST API, using
 * an owner, repository and token taken from configuration. The constructor prepares the injected
 * HttpClient once with a base address, user agent and bearer token, and every later call builds a
 * relative URL from the stored owner and repository. Triggering posts a dispatch carrying a branch
 * and inputs, while reading fetches a page of runs and maps the snake_case JSON onto
 * GitHubWorkflowRun. Failures are logged and turned into false, null or an empty list instead of
 * being thrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services
{
    public class GitHubActionsService : IGitHubActionsService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<GitHubActionsService> _logger;
        private readonly string _owner;
        private readonly string _repo;
        private readonly string _token;

        public GitHubActionsService(HttpClient httpClient, IConfiguration configuration, ILogger<GitHubActionsService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;

            // Missing keys become empty strings, so the checks below only need to test for empty.
            _owner = configuration["GitHub:Owner"] ?? "";
            _repo = configuration["GitHub:Repository"] ?? "";
            _token = configuration["GitHub:PersonalAccessToken"] ?? "";

            if (string.IsNullOrEmpty(_owner) || string.IsNullOrEmpty(_repo))
            {
                _logger.LogWarning("GitHub configuration missing. Deployment controls will not work.");
                // Returning here leaves the client without a base address, so later relative
                // requests fail inside their try blocks and come back as false or an empty list.
                return;
            }

            _httpClient.BaseAddress = new Uri("https://api.github.com/");
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("NorraTia", "1.0"));

            // Without a token the client still sends unauthenticated requests for reading runs;
            // only triggering refuses to run without one.
            if (!string.IsNullOrEmpty(_token))
            {
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _token);
            }
        }

        public async Task<bool> TriggerWorkflowAsync(string workflowFileName, string? ref_branch = null, Dictionary<string, string>? inputs = null)
        {
            try
            {
                if (string.IsNullOrEmpty(_token))
                {
                    _logger.LogError("GitHub Personal Access Token not configured");
                    return false;
                }

                // A null branch falls back to main, and null inputs become an empty dictionary, so
                // the payload always carries both fields.
                var branch = ref_branch ?? "main";
                // The @ prefix lets the C# keyword serve as a property name, so the JSON property
                // is written as ref.
                var payload = new
                {
                    @ref = branch,
                    inputs = inputs ?? new Dictionary<string, string>()
                };

                var content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8,
                    "application/json"
                );

                var url = $"repos/{_owner}/{_repo}/actions/workflows/{workflowFileName}/dispatches";

                _logger.LogInformation("Triggering GitHub workflow: {Workflow} on branch {Branch}", workflowFileName, branch);

                var response = await _httpClient.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Successfully triggered workflow: {Workflow}", workflowFileName);
                    return true;
                }

                // The body is read only on failure, so the reason can be logged next to the status
                // code.
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Failed to trigger workflow {Workflow}: {StatusCode} - {Error}",
                    workflowFileName, response.StatusCode, error);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception triggering workflow {Workflow}", workflowFileName);
                return false;
            }
        }

        public async Task<GitHubWorkflowRun?> GetLatestWorkflowRunAsync(string workflowFileName)
        {
            try
            {
                // Asks for a single run and takes the first, so an empty or failed listing yields
                // null.
                var runs = await GetWorkflowRunsAsync(workflowFileName, count: 1);
                return runs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception getting latest workflow run for {Workflow}", workflowFileName);
                return null;
            }
        }

        public async Task<List<GitHubWorkflowRun>> GetWorkflowRunsAsync(string workflowFileName, int count = 5)
        {
            try
            {
                // count goes straight into per_page; the default of 5 produces a query ending in
                // runs?per_page=5.
                var url = $"repos/{_owner}/{_repo}/actions/workflows/{workflowFileName}/runs?per_page={count}";
                var response = await _httpClient.GetAsync(url);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Failed to get workflow runs for {Workflow}: {StatusCode}",
                        workflowFileName, response.StatusCode);
                    return new List<GitHubWorkflowRun>();
                }

                var content = await response.Content.ReadAsStringAsync();
                // SnakeCaseLower maps WorkflowRuns to workflow_runs and HtmlUrl to html_url when
                // reading the JSON.
                var result = JsonSerializer.Deserialize<GitHubWorkflowRunsResponse>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                });

                // A null result or a missing list still returns an empty list, so callers never
                // receive null.
                return result?.WorkflowRuns ?? new List<GitHubWorkflowRun>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception getting workflow runs for {Workflow}", workflowFileName);
                return new List<GitHubWorkflowRun>();
            }
        }
    }
}

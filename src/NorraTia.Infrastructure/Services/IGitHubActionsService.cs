namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for interacting with GitHub Actions workflows.
/// </summary>
public interface IGitHubActionsService
{
    /// <summary>
    /// Triggers a workflow dispatch event for an MSIX build.
    /// </summary>
    /// <param name="workflowFileName">The workflow file name (e.g., "msix-build-explore.yml")</param>
    /// <param name="ref_branch">The branch to build from</param>
    /// <param name="inputs">Optional workflow inputs</param>
    /// <returns>True if workflow was triggered successfully</returns>
    Task<bool> TriggerWorkflowAsync(string workflowFileName, string? ref_branch = null, Dictionary<string, string>? inputs = null);

    /// <summary>
    /// Gets the latest workflow run for a specific workflow.
    /// </summary>
    /// <param name="workflowFileName">The workflow file name</param>
    /// <returns>Latest workflow run info, or null if none found</returns>
    Task<GitHubWorkflowRun?> GetLatestWorkflowRunAsync(string workflowFileName);

    /// <summary>
    /// Gets recent workflow runs for a specific workflow.
    /// </summary>
    /// <param name="workflowFileName">The workflow file name</param>
    /// <param name="count">Number of recent runs to return</param>
    /// <returns>List of workflow runs</returns>
    Task<List<GitHubWorkflowRun>> GetWorkflowRunsAsync(string workflowFileName, int count = 5);
}

/*
 * Shapes for deserializing a workflow-runs listing: a wrapper holding the list and one record per
 * run, filled by property-name matching under the snake_case policy.
 */
namespace NorraTia.Infrastructure.Services
{
    public class GitHubWorkflowRunsResponse
    {
        public List<GitHubWorkflowRun>? WorkflowRuns { get; set; }
    }

    public class GitHubWorkflowRun
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Status { get; set; }
        public string? Conclusion { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string? HtmlUrl { get; set; }
        public string? HeadSha { get; set; }
    }
}

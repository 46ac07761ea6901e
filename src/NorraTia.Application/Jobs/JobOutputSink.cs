namespace NorraTia.Application.Jobs;

/// <summary>
/// Concrete <see cref="IJobOutputSink"/> that a job writes its structured output into during
/// execution. After the job returns, the harness reads <see cref="Summary"/> and
/// <see cref="DetailJson"/> and stores them on the run's <see cref="JobExecution"/>.
/// </summary>
/// <remarks>
/// Bounds the detail JSON to keep the table row size sane — jobs that want to write large
/// per-row output should summarise instead.
/// </remarks>
public sealed class JobOutputSink : IJobOutputSink
{
    /// <summary>
    /// Length is counted in UTF-16 chars, not bytes, so stored size can exceed 64 KB for non-ASCII
    /// text.
    /// </summary>
    private const int MaxDetailLength = 64 * 1024; // 64 KB cap on persisted detail JSON.

    /// <summary>One-line summary captured for the current run, or null if none was reported.</summary>
    public string? Summary { get; private set; }

    /// <summary>Detail JSON captured for the current run, or null if none was reported.</summary>
    public string? DetailJson { get; private set; }

    /// <summary>
    /// Record the current run's output. Last-writer-wins — jobs that want multiple, structured
    /// per-row outputs should encode them in the detail JSON themselves.
    /// </summary>
    public void SetOutput(string summary, string? detailJson = null)
    {
        // Whitespace-only summaries become null so HasOutput stays false for them.
        Summary = string.IsNullOrWhiteSpace(summary) ? null : summary.Trim();
        // A call with no detail clears any detail from an earlier call, keeping the last call
        // authoritative.
        if (string.IsNullOrWhiteSpace(detailJson))
        {
            DetailJson = null;
            return;
        }

        // The cut can land mid-token, so truncated detail is no longer valid JSON; the appended
        // marker makes the cut visible.
        DetailJson = detailJson.Length > MaxDetailLength
            ? detailJson[..MaxDetailLength] + "\n…(truncated)"
            : detailJson;
    }
}

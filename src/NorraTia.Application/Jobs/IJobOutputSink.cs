namespace NorraTia.Application.Jobs;

/// <summary>
/// Optional channel through which a scheduled job execution records an
/// output summary for the current run.
/// </summary>
public interface IJobOutputSink
{
    /// <summary>
    /// Last summary the execution published, or null when it never
    /// called <see cref="SetOutput"/>.
    /// </summary>
    string? Summary { get; }

    /// <summary>
    /// Last detail JSON the execution published, or null.
    /// </summary>
    string? DetailJson { get; }

    /// <summary>
    /// Publish this run's output summary and optional detail JSON, overwriting
    /// any previously recorded output for the run.
    /// </summary>
    void SetOutput(string summary, string? detailJson = null);
}

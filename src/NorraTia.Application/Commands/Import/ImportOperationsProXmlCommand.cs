using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Import;

/// <summary>
/// Import a set of OperationsPro XML exports (Tracks, Locomotives, Tasks, Crew,
/// LocomotiveFleet, CrewFleet) and generate a complete simulator dataset.
/// </summary>
public class ImportOperationsProXmlCommand : ICommand<ImportOperationsProXmlResult>
{
    /// <summary>Human-readable dataset name (e.g., "Import_2026-06").</summary>
    public string DatasetName { get; set; }

    /// <summary>Organisation the dataset will be staged under.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Map of file-kind → stream.
    /// </summary>
    public IReadOnlyDictionary<string, Stream> Files { get; set; } = new Dictionary<string, Stream>();

    /// <summary>Run parse + preview only, don't create entities. Default: false.</summary>
    public bool PreviewOnly { get; set; } = false;

    /// <summary>
    /// Optional layout id to use as the base network.
    /// </summary>
    public Guid? TargetLayoutId { get; set; }
}

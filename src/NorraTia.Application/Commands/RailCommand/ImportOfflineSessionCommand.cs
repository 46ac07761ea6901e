/*
 * Carries a layout id and the raw bytes of an offline session package, and a result that reports
 * success or an error message plus counts of each kind of change applied.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class ImportOfflineSessionCommand : ICommand<ImportOfflineSessionResult>
{
    public Guid LayoutId { get; init; }
    public byte[] RspkgBytes { get; init; } = [];
}

public class ImportOfflineSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int OdometerUpdatesApplied { get; set; }
    public int CalibrationRunsImported { get; set; }
    public int SessionLogsImported { get; set; }
    public int ConsistChangesApplied { get; set; }
    public int OperationalEventsAppended { get; set; }
    public bool ReExportRecommended { get; set; }
}

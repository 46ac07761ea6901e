namespace NorraTia.Application.Interfaces;

/// <summary>
/// Desktop-facing auto-train timetable contract.
/// The concrete implementation forwards to <see cref="IAutoTrainService"/>;
/// keeping the desktop-callable surface here isolates callers from any
/// dependency on the internal timetable store's concurrency model.
/// </summary>
public interface IAutoTrainTimetableClient
{
    /// <summary>
    /// The client takes no layout id, unlike IAutoTrainService.
    /// </summary>
    Task<IReadOnlyList<AutoTrainTimetableEntryDto>> ListEntriesAsync(CancellationToken ct = default);

    Task<AutoTrainTimetableEntryDto> AddEntryAsync(
        AutoTrainTimetableAddRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Returns a count, presumably of the entries removed.
    /// </summary>
    Task<int> ResetAsync(CancellationToken ct = default);

    Task DeleteEntryAsync(Guid entryId, CancellationToken ct = default);

    /// <summary>
    /// Returns the updated entry, so the caller sees the state that was saved.
    /// </summary>
    Task<AutoTrainTimetableEntryDto> SetEnabledAsync(
        Guid entryId,
        bool enabled,
        CancellationToken ct = default);
}

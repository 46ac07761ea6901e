using NorraTia.Domain.Models.Content;

namespace NorraTia.Application.Interfaces.Content;

/// <summary>
/// Drives a published envelope's surfaces. The SINGLE path for every surface
/// (ContentFlow steps and ReadingTrail legs alike). Domain owns progression;
/// this decides which surface is "current" and is the sole caller of
/// <see cref="ContentFlowEngine.AdvanceWhenReady"/>.
///
/// Parity with the video dispatcher is proven in
/// NorraTia.API.Tests/Content/ContentDispatcherTests.cs over a SHARED golden
/// fixture (the OSS-ADAPTABLE form): boot -> properties -> choice -> shared
/// segments -> timeout -> completion -> re-exposure -> recovery. Both localizers
/// assert the same presentation_keys / choice_keys / hold flag / surface_id per
/// state, so the two dispatchers cannot drift.
/// </summary>
public interface IContentDispatcher
{
    /// <summary>
    /// Starts dispatch of a published envelope with the given world state and returns the first
    /// state.
    /// </summary>
    Task<ContentDispatchState> BeginAsync(
        ContentEnvelope envelope,
        IReadOnlyDictionary<string, object?> initialWorldState,
        CancellationToken ct);

    /// <summary>
    /// Takes the previous state and returns a new one; callers keep the returned state for the next
    /// call.
    /// </summary>
    Task<ContentDispatchState> AdvanceAsync(
        ContentDispatchState state,
        ContentDriveAction action,
        CancellationToken ct);
}

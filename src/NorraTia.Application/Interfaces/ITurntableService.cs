/*
 * Handles turntables per layout: registration, state lookup, and rotation to a track index, by a
 * number of positions or by a half turn. It also covers locking with a reason, route finding
 * between two track indices, and tick processing of elapsed time.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for turntable operations and management.
/// </summary>
public interface ITurntableService
{
    // Registration
    void RegisterTurntable(Guid layoutId, TurntableDefinition turntable);
    void UnregisterTurntable(Guid layoutId, Guid turntableId);
    IReadOnlyList<TurntableDefinition> GetTurntables(Guid layoutId);
    TurntableDefinition GetTurntable(Guid layoutId, Guid turntableId);

    // State
    TurntableState GetState(Guid layoutId, Guid turntableId);

    // Rotation
    bool RotateTo(Guid layoutId, Guid turntableId, int targetTrackIndex);
    /// <summary>
    /// Each rotation call returns a bool outcome.
    /// </summary>
    bool RotateBy(Guid layoutId, Guid turntableId, int positions);
    bool Rotate180(Guid layoutId, Guid turntableId);

    // Locking
    void Lock(Guid layoutId, Guid turntableId, string reason);
    void Unlock(Guid layoutId, Guid turntableId);

    // Bridge track
    TurntableRouteResult FindRoute(Guid layoutId, Guid turntableId, int fromTrackIndex, int toTrackIndex);
    string GetBridgeBlockId(Guid layoutId, Guid turntableId);

    // Tick processing
    void ProcessTick(Guid layoutId, TimeSpan elapsed);
}

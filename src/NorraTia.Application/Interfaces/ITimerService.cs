/*
 * Keeps timers per layout. Each timer is registered under a layout id and then addressed by that
 * id plus its string name to start, stop, reset, cancel or query state. ProcessTick advances a
 * layout's timers by an elapsed span, and Subscribe hands back an IDisposable for a TimerEvent
 * callback.
 */
namespace NorraTia.Application.Interfaces;

public interface ITimerService
{
    TimerDefinition RegisterTimer(Guid layoutId, TimerRegistration request);
    void UnregisterTimer(Guid layoutId, string timerName);
    TimerDefinition GetTimer(Guid layoutId, string timerName);
    IReadOnlyList<TimerDefinition> GetTimers(Guid layoutId);
    TimerActionResult StartTimer(Guid layoutId, string timerName);
    TimerActionResult StopTimer(Guid layoutId, string timerName);
    TimerActionResult ResetTimer(Guid layoutId, string timerName);
    TimerActionResult CancelTimer(Guid layoutId, string timerName);
    TimerState GetTimerState(Guid layoutId, string timerName);
    IReadOnlyList<TimerState> GetRunningTimers(Guid layoutId);
    IReadOnlyList<TimerState> GetAllTimerStates(Guid layoutId);
    void ProcessTick(Guid layoutId, TimeSpan elapsed);
    IDisposable Subscribe(Guid layoutId, Action<TimerEvent> callback);
}

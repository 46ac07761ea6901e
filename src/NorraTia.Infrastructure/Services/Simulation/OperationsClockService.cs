/*
 * Maps a real UTC instant onto an accelerated game clock in which each four-hour UTC block (six
 * per day, starting at midnight) replays a full 24-hour game day at six times speed. The shift
 * start comes from flooring the UTC hour to a multiple of four, and game time, remaining time,
 * railroad trick names and boundary flags all derive from that start. The parameterless members
 * read DateTime.UtcNow separately on each call. GetClockState(DateTime) computes every field from
 * one instant, so the snapshot is internally consistent.
 */
using NorraTia.Application.DTOs.Simulation; using NorraTia.Application.Interfaces;
namespace NorraTia.Infrastructure.Services.Simulation;
public sealed class OperationsClockService : IOperationsClockService{
    // ── Constants ──
    // 1 real hour = 6 game hours. 4 real hrs = 1 shift = 1 game day.
    private const int DefaultClockRatio = 6;           // 1 real hour = 6 game hours
    private const int ShiftsPerDay = 6;                // 24 hours / 4 hours per shift
    private const int RealHoursPerShift = 4;           // Real-time duration of one NorraTia shift
    private const int RealMinutesPerShift = RealHoursPerShift * 60; // 240 minutes
    private const int GameMinutesPerDay = 1440;        // 24 hours × 60 min
    private const double RealMinutesPerGameHour = 10.0; // 60 real minutes / 6 game hours = 10 min per game hour

    public int ClockRatio => DefaultClockRatio;

    public int GetCurrentShiftNumber(){ return GetShiftNumber(DateTime.UtcNow); }
    /// <summary>
    /// Integer division groups hours into blocks of four: 13:30 gives 13 / 4 = 3, so shift 4, and
    /// hours 20–23 give shift 6.
    /// </summary>
    public int GetShiftNumber(DateTime utcTime){ return (utcTime.Hour / RealHoursPerShift) + 1; /* Shift 1 = 00:00–04:00, Shift 6 = 20:00–24:00 */ }

    public TimeSpan GetCurrentGameTime(){ return GetGameTime(DateTime.UtcNow); }

    public TimeSpan GetGameTime(DateTime utcTime){
        // Game time accelerates: 1 real hour = 6 game hours
        // Within a shift, game time mirrors an accelerated 24-hour day
        var shiftStartHour = (utcTime.Hour / RealHoursPerShift) * RealHoursPerShift;
        // Keeps the same UTC date and zeroes minutes and seconds, so 13:30 yields a shift start of
        // 12:00.
        var shiftStartUtc = new DateTime(utcTime.Year, utcTime.Month, utcTime.Day, shiftStartHour, 0, 0, DateTimeKind.Utc);
        var elapsed = utcTime - shiftStartUtc;
        // At 13:30 the elapsed time is 90 real minutes, which scales to 540 game minutes, i.e.
        // 09:00 game time.
        var elapsedGameMinutes = elapsed.TotalMinutes * DefaultClockRatio;

        // Normalise to 0–1440 minutes (one full game day)
        if (elapsedGameMinutes >= GameMinutesPerDay)
            elapsedGameMinutes = GameMinutesPerDay - 1; // cap at 23:59

        var hours = (int)(elapsedGameMinutes / 60);
        var minutes = (int)(elapsedGameMinutes % 60);
        // Seconds come from the fractional game minute, so 540.5 game minutes gives 09:00:30;
        // anything under a second is dropped.
        var seconds = (int)((elapsedGameMinutes - Math.Floor(elapsedGameMinutes)) * 60);

        return new TimeSpan(hours, minutes, seconds);
    }

    public DateTime GetCurrentShiftStartUtc(){
        var utcNow = DateTime.UtcNow;
        var shiftStartHour = (utcNow.Hour / RealHoursPerShift) * RealHoursPerShift;
        return new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, shiftStartHour, 0, 0, DateTimeKind.Utc);
    }

    public DateTime GetCurrentShiftEndUtc(){ return GetCurrentShiftStartUtc().AddHours(RealHoursPerShift); }

    public TimeSpan GetTimeRemainingInShift(){
        var remaining = GetCurrentShiftEndUtc() - DateTime.UtcNow;
        // The shift end and the current time come from two separate clock reads, so a call landing
        // exactly on a shift change could produce a small negative value, which is clamped to
        // zero.
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    public TimeSpan GetGameTimeRemainingInShift(){
        // Game time remaining in the current day (toward 24:00)
        var gameTimeNow = GetCurrentGameTime();
        // Counts toward game midnight, so a game time of 09:00 leaves 15:00.
        var remaining = TimeSpan.FromHours(24) - gameTimeNow;
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    public string GetCurrentRailroadShiftName(){ return GetRailroadShiftName(GetCurrentGameTime()); }

    public string GetRailroadShiftName(TimeSpan gameTime){
        var hour = gameTime.Hours;
        // Only the hours component is checked, so the night trick covers 22:00 through 05:59
        // across midnight; the 09:00 example falls in the first trick.
        return hour switch{
            >= 6 and < 14 => "First Trick (Day)",        // Day shift / 1st trick
            >= 14 and < 22 => "Second Trick (Afternoon)", // Afternoon / 2nd trick
            _ => "Third Trick (Night)",                  // Night / 3rd trick
        };
    }

    public OperationsClockState GetClockState(){ return GetClockState(DateTime.UtcNow); }

    public OperationsClockState GetClockState(DateTime utcTime){
        var shiftNumber = GetShiftNumber(utcTime);
        var gameTime = GetGameTime(utcTime);
        var shiftStart = new DateTime(utcTime.Year, utcTime.Month, utcTime.Day,
            (utcTime.Hour / RealHoursPerShift) * RealHoursPerShift, 0, 0, DateTimeKind.Utc);
        var shiftEnd = shiftStart.AddHours(RealHoursPerShift);
        var remainingReal = shiftEnd - utcTime;
        if (remainingReal < TimeSpan.Zero) remainingReal = TimeSpan.Zero;
        var remainingGame = TimeSpan.FromHours(24) - gameTime;
        if (remainingGame < TimeSpan.Zero) remainingGame = TimeSpan.Zero;
        var elapsedReal = utcTime - shiftStart;
        // Progress is the elapsed fraction of the 240-minute shift: 90 / 240 = 0.375 at 13:30,
        // rounded to four decimals below.
        var progress = Math.Clamp(elapsedReal.TotalMinutes / RealMinutesPerShift, 0.0, 1.0);

        return new OperationsClockState{
            ShiftNumber = shiftNumber,
            GameTimeOfDay = gameTime,
            GameTimeFormatted = FormatGameTime(gameTime),
            RailroadShiftName = GetRailroadShiftName(gameTime),
            ShiftStartUtc = shiftStart,
            ShiftEndUtc = shiftEnd,
            RealTimeRemaining = remainingReal,
            GameTimeRemaining = remainingGame,
            ShiftProgress = Math.Round(progress, 4),
            ClockRatio = DefaultClockRatio,
            RealMinutesPerGameHour = RealMinutesPerGameHour,
            RealMinutesPerRailroadShift = 80.0, // 8 game hours × 10 real minutes per game hour
            IsAtDailyBoundary = IsAtDailyBoundaryInternal(utcTime, 5),
            IsAtShiftBoundary = IsAtShiftBoundaryInternal(utcTime, 2),
            SnapshotUtc = utcTime,
        };
    }

    // ── Boundary detection ──

    public bool IsAtDailyBoundary(int toleranceMinutes = 5){ return IsAtDailyBoundaryInternal(DateTime.UtcNow, toleranceMinutes); }

    public bool IsAtShiftBoundary(int toleranceMinutes = 2){ return IsAtShiftBoundaryInternal(DateTime.UtcNow, toleranceMinutes); }

    // ── Formatting helpers ──

    public string FormatGameTime(TimeSpan gameTime, bool use24Hour = true){
        var h = gameTime.Hours;
        var m = gameTime.Minutes;
        if (use24Hour) return $"{h:D2}:{m:D2}";
        var period = h >= 12 ? "PM" : "AM";
        // Hour 0 maps to 12 AM and hour 13 maps to 1 PM. Seconds are never shown in either format.
        var hour12 = h % 12;
        if (hour12 == 0) hour12 = 12;
        return $"{hour12}:{m:D2} {period}";
    }

    // ── Conversion utilities ──

    public TimeSpan RealToGameDuration(TimeSpan realDuration){ return TimeSpan.FromTicks(realDuration.Ticks * DefaultClockRatio); }

    /// <summary>
    /// Integer division truncates, so 7 ticks become 1 tick and a game-to-real-to-game round trip
    /// can lose up to five ticks.
    /// </summary>
    public TimeSpan GameToRealDuration(TimeSpan gameDuration){ return TimeSpan.FromTicks(gameDuration.Ticks / DefaultClockRatio); }

    // ── Private helpers ──

    private static bool IsAtDailyBoundaryInternal(DateTime utcTime, int toleranceMinutes){
        // The "daily boundary" is the 00:00 UTC which is the true day reset.
        var totalMinutes = utcTime.Hour * 60 + utcTime.Minute;
        // Works in whole real minutes of the UTC day and ignores seconds. With tolerance 5, 00:04
        // and 23:56 count as boundaries but 23:55 does not, because the comparisons are strict. A
        // tolerance of zero never matches.
        var minutesRemainingInDay = GameMinutesPerDay - totalMinutes;
        // Near midnight UTC (00:00), just after or just before
        return totalMinutes < toleranceMinutes || minutesRemainingInDay < toleranceMinutes;
    }

    private static bool IsAtShiftBoundaryInternal(DateTime utcTime, int toleranceMinutes){
        // The expression parses as (Hour % 4) * 60 + Minute, giving minutes into the four-hour
        // block: 15:59 gives 239, leaving 1. With tolerance 2 that counts as a boundary, and so do
        // 16:00 and 16:01, but 15:58 does not.
        var totalMinutes = utcTime.Hour % RealHoursPerShift * 60 + utcTime.Minute;
        var minutesRemainingInShift = RealMinutesPerShift - totalMinutes;
        return totalMinutes < toleranceMinutes || minutesRemainingInShift < toleranceMinutes;
    }
}

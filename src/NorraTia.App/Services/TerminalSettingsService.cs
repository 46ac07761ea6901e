using System.Text.Json;
using NorraTia.Domain.Enums;

namespace NorraTia.App.Services;

/// <summary>
/// Persisted interface preferences for the retro terminal aesthetic.
/// </summary>
public sealed record InterfacePreferences(
    InterfaceStyle InterfaceStyle,
    TerminalPhosphorColor PhosphorColor,
    bool CrtEffects,
    bool UppercaseMode)
{
    /// <summary>
    /// Builds a new instance on every read, yet record value equality still makes matching
    /// preferences compare equal to Default.
    /// </summary>
    public static InterfacePreferences Default => new(
        InterfaceStyle: InterfaceStyle.Terminal,
        PhosphorColor: TerminalPhosphorColor.Green,
        CrtEffects: false,
        UppercaseMode: true);
}

/// <summary>
/// Displays an incident threshold value. Each row represents a named
/// threshold along with its current value, a note, and whether it is
/// a tenant override.
/// </summary>
public sealed record IncidentThreshold(
    string ThresholdKey,
    decimal Value,
    string Notes,
    bool IsTenantOverride);

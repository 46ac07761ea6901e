using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.UserPreferences;

/// <summary>
/// Command to save user interface preferences.
/// </summary>
/// <param name="InterfaceStyle">Selected interface style.</param>
/// <param name="PhosphorColor">Phosphor color for terminal display.</param>
/// <param name="CrtEffects">Enable CRT effects.</param>
/// <param name="UppercaseMode">Force uppercase text display.</param>
public record SaveInterfacePreferencesCommand(
    InterfaceStyle InterfaceStyle,
    TerminalPhosphorColor PhosphorColor,
    bool CrtEffects,
    bool UppercaseMode
) : ICommand<SaveInterfacePreferencesResult>;

/*
 * Holds a user's interface style and terminal display options, and derives from them a
 * terminal-mode flag and a colour class string. Uppercase mode starts on for a new instance.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Users;

public class InterfacePreferencesDto
{
    public InterfaceStyle InterfaceStyle { get; set; }
    public TerminalPhosphorColor TerminalPhosphorColor { get; set; }
    public bool TerminalCrtEffects { get; set; }
    public bool TerminalUppercaseMode { get; set; } = true;

    // UI Helpers
    public bool IsTerminalMode => InterfaceStyle == InterfaceStyle.Terminal;
    
    /// <summary>
    /// Unlisted enum values, including integers cast outside the defined members, fall back to the
    /// green class.
    /// </summary>
    public string TerminalColorClass => TerminalPhosphorColor switch
    {
        TerminalPhosphorColor.Green => "terminal-green",
        TerminalPhosphorColor.Amber => "terminal-amber",
        TerminalPhosphorColor.White => "terminal-white",
        _ => "terminal-green"
    };
}

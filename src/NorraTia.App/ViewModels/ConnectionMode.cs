namespace NorraTia.App.ViewModels;

/// <summary>
/// Rich-desktop login has exactly two modes (login-screen spec): Online or
/// Disconnected. There is deliberately no "offline" mode and no LAN pairing —
/// the 2025-07-06 security directive invalidated the earlier 4-mode design.
/// </summary>
public enum ConnectionMode
{
    /// <summary>Connected to a RailCommand server — the only path to full RPP/Studio.</summary>
    Online,

    /// <summary>Sim mode with interfaces/I-O disabled (the "device disabled" state).</summary>
    Disconnected,
}

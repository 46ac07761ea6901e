namespace NorraTia.App.ViewModels;

/// <summary>
/// The NorraTia main menu (rsp-main-menu.html reference layout).
/// <see cref="StartSession"/>, <see cref="ResumeSession"/>
/// (CrewManager-style, the plan's Open Session), <see cref="LayoutEditor"/>
/// (Designer Pro port) and <see cref="CtcPanel"/> (local CTC)
/// are live; the remainder surface a notice until their surfaces land.
/// </summary>
public enum MainMenuAction
{
    StartSession,       // 1
    ResumeSession,      // 2 — "Open Session" in the plan
    JoinOpsSession,     // 3
    OpsReadiness,       // 4 — "Can we Run?"
    CrewManagement,     // 5 — org crew roster
    Roster,             // 6 — layout rolling stock + consists
    Inventory,          // 7
    LayoutEditor,       // 8 — Designer Pro layout editor (live)
    PanelEditor,        // 9 — Designer Pro panel editor (live)
    CtcPanel,           // 10
    /// <summary>
    /// Position 11 in the menu order.
    /// </summary>
    Yardmaster,
    LayoutLibrary,      // 12
    HardwareSetup,      // 13
    Settings,           // 14
    About,              // 15
    SignOut,            // 16
    Exit,               // 17
    /// <summary>
    /// Not a numbered menu row. It is reached from the Command Center.
    /// </summary>
    SwitchLayout,       // Command Center cross-reference — refresh/substitute layout from the cloud.
}

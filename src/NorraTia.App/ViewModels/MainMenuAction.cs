namespace NorraTia.App.ViewModels;

/// <summary>
/// The NorraTia main menu (rsp-main-menu.html reference layout).
/// <see cref="StartSession"/> (FR-RA-50), <see cref="ResumeSession"/>
/// (CrewManager-style, the plan's Open Session), <see cref="LayoutEditor"/>
/// (Designer Pro port — FR-RA-51/52) and <see cref="CtcPanel"/> (local CTC —
/// FR-RA-61) are live; the remainder surface a notice until their surfaces land
/// (FR-RA-53/54/55/57/58/59/60).
/// </summary>
public enum MainMenuAction
{
    StartSession,       // 1
    ResumeSession,      // 2 — "Open Session" in the plan
    JoinOpsSession,     // 3 — MULTIUSER_MASTER_PLAN §8.6
    OpsReadiness,       // 4 — "Can we Run?" (CAN_WE_RUN_MASTER_PLAN PR6)
    CrewManagement,     // 5 — org crew roster (MULTIUSER_MASTER_PLAN §16.15)
    Roster,             // 6 — layout rolling stock + consists (MULTIUSER_MASTER_PLAN §16.18)
    Inventory,          // 7
    LayoutEditor,       // 8 — Designer Pro layout editor (live — FR-RA-51)
    PanelEditor,        // 9 — Designer Pro panel editor (live — FR-RA-52)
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

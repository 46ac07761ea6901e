namespace NorraTia.App.Navigation;

/// <summary>
/// An entry in the tray context menu's model tree.
/// </summary>
public abstract record TrayMenuEntry;

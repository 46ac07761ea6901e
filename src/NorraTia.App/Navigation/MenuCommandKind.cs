namespace NorraTia.App.Navigation;

/// <summary>What a top-menu item does when chosen.</summary>
public enum MenuCommandKind
{
    /// <summary>Switch the content area to a screen.</summary>
    Navigate,

    /// <summary>Application "about" readout — shown in the shell, not as a screen.</summary>
    About,

    /// <summary>Open the NorraTia website in the system browser.</summary>
    Website,
}

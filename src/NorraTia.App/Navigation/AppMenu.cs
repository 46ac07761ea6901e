using Avalonia.Input;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// A main-window menubar entry: a leaf that performs a command, or a separator.
/// </summary>
public abstract record MenuEntry;

/// <summary>
/// A leaf main-menubar item. <paramref name="Kind"/> says which command it performs; for a
/// navigation item, <paramref name="NavigateTitle"/> names the <see cref="NavDestination"/>.
/// <paramref name="Shortcut"/> is the keyboard accelerator.
/// </summary>
public sealed record MenuItemModel(string Header, MenuCommandKind Kind,
                                   string? NavigateTitle = null, KeyGesture? Shortcut = null)
    : MenuEntry;

/// <summary>A main-menubar group separator.</summary>
public sealed record MenuSeparator : MenuEntry;

/// <summary>
/// A top-level menubar group and its items.
/// </summary>
public sealed record MenuModel(string Header, IReadOnlyList<MenuEntry> Items);

/// <summary>
/// Builds the main-window menubar tree.
/// </summary>
public static class AppMenuFactory
{
    /// <summary>
    /// The Settings destination's title. The Go menu omits this destination; the Tools menu's
    /// Options item navigates to it.
    /// </summary>
    public const string SettingsTitle = "Settings";

    /// <summary>
    /// Builds the main-window menubar: a Go menu that lists the destinations (a separator
    /// falls before the first non-primary destination), a Tools menu carrying the
    /// <c>Options</c> item for Settings (not on macOS), and a Help menu with About
    /// (not on macOS) and the website.
    /// </summary>
    /// <param name="destinations">The navigation destinations, in desired order.</param>
    /// <param name="platform">Decides which items are built.</param>
    /// <returns>The menubar models, left to right.</returns>
    public static IReadOnlyList<MenuModel> BuildWindowMenus(
        IReadOnlyList<NavDestination> destinations, IPlatformInfo platform)
    {
        ArgumentNullException.ThrowIfNull(destinations);
        ArgumentNullException.ThrowIfNull(platform);

        var isMac = platform.IsMacOS;
        var menus = new List<MenuModel>();

        // Accelerator letters of the top-level headers share one set; each menu's items use
        // their own. Mnemonics are not applied on macOS.
        var sharedUsed = new HashSet<char>();

        // Go menu: every destination except Settings. A separator falls before the first
        // non-primary destination after a primary one.
        var goUsed = new HashSet<char>();
        var goItems = new List<MenuEntry>();
        var primaryBlock = true;
        // Settings is matched by exact, case-sensitive title. A destination whose title differs
        // only in case stays in the Go menu.
        foreach (var destination in destinations.Where(d => d.Title != SettingsTitle))
        {
            if (primaryBlock && !destination.IsPrimary)
            {
                goItems.Add(new MenuSeparator());
            }

            // Set from each destination in turn, so every run of primary destinations followed by
            // a non-primary one gets its own separator.
            primaryBlock = destination.IsPrimary;
            goItems.Add(new MenuItemModel(Mnemonic(destination.Title, goUsed, isMac),
                                          MenuCommandKind.Navigate, destination.Title,
                                          destination.Shortcut));
        }

        // Top-level headers claim letters left to right from one shared set, so reordering the
        // menus can move their access keys. Because 'g' is avoided, Go becomes "G_o". Tools and
        // Help then take "_Tools" and "_Help".
        menus.Add(new MenuModel(Mnemonic("Go", sharedUsed, isMac), goItems));

        // Tools menu (not on macOS): Options navigates to Settings.
        if (!isMac)
        {
            var toolsUsed = new HashSet<char>();
            menus.Add(new MenuModel(Mnemonic("Tools", sharedUsed, isMac), new List<MenuEntry>
            {
                new MenuItemModel(Mnemonic("Options", toolsUsed, isMac),
                                  MenuCommandKind.Navigate, SettingsTitle)
            }));
        }

        // Help menu: About (not on macOS) and the website.
        var helpUsed = new HashSet<char>();
        var helpItems = new List<MenuEntry>();
        if (!isMac)
        {
            // Help items pick from their own set, giving "_About RailCommand" and then
            // "_NorraTia Website".
            helpItems.Add(new MenuItemModel(Mnemonic("About RailCommand", helpUsed, isMac),
                                            MenuCommandKind.About));
        }

        helpItems.Add(new MenuItemModel(Mnemonic("NorraTia Website", helpUsed, isMac),
                                        MenuCommandKind.Website));
        menus.Add(new MenuModel(Mnemonic("Help", sharedUsed, isMac), helpItems));

        return menus;
    }

    // Letters that read badly as accelerators are passed over.
    private static readonly char[] AvoidMnemonic = { 'i', 'l', 'g', 'j', 'p', 'q', 'y' };

    /// <summary>
    /// The header with its accelerator letter marked by an underscore prefix, or the bare
    /// header on macOS, when the header has no usable letter, or when every usable letter is
    /// already taken (<paramref name="used"/> accumulates the letters already taken).
    /// </summary>
    private static string Mnemonic(string header, HashSet<char> used, bool isMac)
    {
        if (isMac)
        {
            return header;
        }

        for (var index = 0; index < header.Length; index++)
        {
            // Lowercased so that upper and lower case share one entry in used and in
            // AvoidMnemonic. Spaces, digits and punctuation are passed over.
            var letter = char.ToLowerInvariant(header[index]);
            if (!char.IsLetter(letter) || Array.IndexOf(AvoidMnemonic, letter) >= 0
                || used.Contains(letter))
            {
                continue;
            }

            used.Add(letter);
            // The underscore goes directly before the chosen character, keeping its case. The
            // first usable letter wins, so "Options" becomes "_Options".
            return header.Insert(index, "_");
        }

        // Returned without an access key when the header is empty or holds only avoided or taken
        // letters. In that case used is left unchanged.
        return header;
    }
}

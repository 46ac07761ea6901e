using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// Layout Library view. Lists the layouts; selecting one makes it the active layout.
/// Layouts are created on the website.
/// </summary>
public partial class LayoutLibraryView : UserControl
{
    /// <summary>
    /// DataContext must be a LayoutLibraryViewModel; each card casts it to reach SelectCommand.
    /// </summary>
    public LayoutLibraryView() => InitializeComponent();
}

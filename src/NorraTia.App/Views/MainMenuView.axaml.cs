/*
 * Avalonia user control whose constructor loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using NorraTia.App.TrackEditor;

namespace NorraTia.App.Views;

public partial class MainMenuView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the controls declared in the paired markup.
    /// </summary>
    public MainMenuView()      { InitializeComponent(); }
}

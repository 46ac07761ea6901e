/*
 * Code-behind for the settings user control; it only loads its XAML layout.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}

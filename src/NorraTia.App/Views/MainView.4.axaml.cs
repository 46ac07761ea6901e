/*
 * Defines the code-behind for the MainView user control, which only loads its markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}

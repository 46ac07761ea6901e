/*
 * Avalonia top-level window whose content is defined by its paired XAML markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class RootWindow : Window
{
    public RootWindow()
    {
        InitializeComponent();
    }
}

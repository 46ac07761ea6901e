/*
 * Avalonia user control whose content is defined by its paired XAML markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class RootView : UserControl
{
    public RootView()
    {
        InitializeComponent();
    }
}

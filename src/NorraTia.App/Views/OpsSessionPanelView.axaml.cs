/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public partial class OpsSessionPanelView : UserControl
{
    public OpsSessionPanelView()
    {
        // Builds the visual tree from the paired XAML file.
        InitializeComponent();
    }
}

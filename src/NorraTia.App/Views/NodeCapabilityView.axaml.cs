/*
 * Avalonia user control whose constructor builds its XAML-defined content.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class NodeCapabilityView : UserControl
{
    public NodeCapabilityView()
    {
        // Must run before any named child controls are accessed.
        InitializeComponent();
    }
}

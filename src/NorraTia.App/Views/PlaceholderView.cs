/*
 * Defines an Avalonia user control whose constructor only loads its declared layout.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}

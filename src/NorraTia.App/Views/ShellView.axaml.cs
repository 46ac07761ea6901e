/*
 * Avalonia user control whose constructor loads its layout from the paired markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class ShellView : UserControl
{
    public ShellView()
    {
        InitializeComponent();
    }
}

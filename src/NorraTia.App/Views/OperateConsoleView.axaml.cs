/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public partial class OperateConsoleView : UserControl
{
    public OperateConsoleView()
    {
        // Builds the child controls from the paired markup; they exist only after this call.
        InitializeComponent();
    }
}

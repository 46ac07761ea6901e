/*
 * Avalonia user control whose constructor loads its XAML-declared content into this instance.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public partial class TrainmasterView : UserControl
{
    public TrainmasterView() { InitializeComponent(); }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}

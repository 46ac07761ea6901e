/*
 * Avalonia user control whose constructor builds its content from the associated XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

/// <summary>
/// Yardmaster workspace view.
/// </summary>
public partial class YardmasterView : UserControl
{
    public YardmasterView()
    {
        // Must run at construction, or the control stays empty.
        AvaloniaXamlLoader.Load(this);
    }
}

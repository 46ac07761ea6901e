/*
 * Avalonia user control whose constructor builds its content from the paired AXAML markup.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Without this call the control shows no content.
        InitializeComponent();
    }
}

/*
 * Declares the login window, whose constructor only calls InitializeComponent to build its
 * markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using NorraTia.App.Controls;

namespace NorraTia.App.Views;

public partial class LoginWindow : Window {
    public LoginWindow() => InitializeComponent();
}

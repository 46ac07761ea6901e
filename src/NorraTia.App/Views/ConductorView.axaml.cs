/*
 * Avalonia user control whose content is loaded from its paired XAML when constructed.
 */
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views
{
    public partial class ConductorView : Avalonia.Controls.UserControl
    {
        public ConductorView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

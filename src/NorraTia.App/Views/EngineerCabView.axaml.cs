/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;

namespace NorraTia.App.Views
{
    public partial class EngineerCabView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the controls declared in the markup.
        /// </summary>
        public EngineerCabView() { InitializeComponent(); }
    }
}

/*
 * Distinguishes the layout editor from the panel editor, two editing modes.
 */
namespace NorraTia.App.ViewModels;

public enum EditorMode
{
    LayoutEditor,
    PanelEditor,
}

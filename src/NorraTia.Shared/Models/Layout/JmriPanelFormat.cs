/*
 * Names five panel formats, LayoutEditor through DataOnly, as plain values.
 */
namespace NorraTia.Shared.Models.Layout
{
    public enum JmriPanelFormat
    {
        LayoutEditor,
        PanelEditor,
        ControlPanelEditor,
        SwitchboardEditor,
        DataOnly
    }
}

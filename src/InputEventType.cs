/*
 * Kinds of pen input event reported to listeners, including device removal.
 */
namespace Lorvator.WizTeach.MultiInput
{
    public enum InputEventType
    {
        MouseDown,
        MouseMove,
        MouseUp,
        DeviceRemoved
    }
}

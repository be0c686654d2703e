/*
 * A button that never draws the dotted keyboard focus rectangle.
 */
namespace SyncMonitor
{
    public class NoFocusCueButton : Button
    {
        protected override bool ShowFocusCues
        { get { return false; } }
    }
}

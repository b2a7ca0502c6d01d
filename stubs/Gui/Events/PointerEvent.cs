// Stand-in for the outside widget library (Gui.Widgets.Events): what a pointer callback is told.
namespace Gui.Widgets.Events
{
    public class PointerEvent
    {
        public float X, Y;
        public bool Shift;
    }
}

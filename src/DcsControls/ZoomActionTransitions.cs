/*
 * Finds rising edges between two install states, so each zoom action is reported only on the call
 * where its check turns true.
 */
namespace DcsControls
{
    public static class ZoomActionTransitions
    {
        public static ZoomActions GetRisingActions(InstallState previous, InstallState current, bool genericZoomControlContextSensitivity)
        {
            if (!genericZoomControlContextSensitivity)
            {
                // With sensitivity off, default leaves all three flags false, so Any is false.
                return default(ZoomActions);
            }

            // For example, A() false before and true now sets RangeIn, while true both times
            // leaves it false.
            return new ZoomActions(current.A() && !previous.A(), current.a() && !previous.a(), current.B() && !previous.B());
        }
    }
}

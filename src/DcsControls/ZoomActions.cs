/*
 * Carries three zoom action flags, and Any is true when at least one is set.
 */
namespace DcsControls
{
    public readonly record struct ZoomActions(bool RangeIn, bool RangeOut, bool ToggleZoom)
    {
        public bool Any => RangeIn || RangeOut || ToggleZoom;
    }
}

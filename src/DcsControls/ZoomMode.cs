/*
 * Declares a four-value zoom mode enumeration, numbered 0 through 3.
 */
namespace DcsControls
{
    public enum ZoomMode
    {
        Mode0 = 0,
        Mode1 = 1,
        Mode2 = 2,
        Mode3 = 3
    }
}

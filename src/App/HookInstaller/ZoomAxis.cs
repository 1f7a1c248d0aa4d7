/*
 * Declares a four-value zoom axis enumeration, numbered 0 through 3.
 */
namespace App.HookInstaller
{
    public enum ZoomAxis
    {
        Option0 = 0,
        Option1 = 1,
        Option2 = 2,
        Option3 = 3
    }
}

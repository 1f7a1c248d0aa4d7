/*
 * Declares a three-value zoom direction enumeration, numbered 0 through 2.
 */
namespace App.HookInstaller
{
    public enum ZoomDirection
    {
        Option0 = 0,
        Option1 = 1,
        Option2 = 2
    }
}

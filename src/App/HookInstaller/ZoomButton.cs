/*
 * Declares a five-value zoom button enumeration, numbered 0 through 4.
 */
namespace App.HookInstaller
{
    public enum ZoomButton
    {
        Option0 = 0,
        Option1 = 1,
        Option2 = 2,
        Option3 = 3,
        Option4 = 4
    }
}

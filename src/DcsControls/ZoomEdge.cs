/*
 * Declares a two-value zoom edge enumeration, numbered 0 and 1.
 */
namespace DcsControls
{
    public enum ZoomEdge
    {
        Edge0 = 0,
        Edge1 = 1
    }
}

/*
 * Groups a rectangle with four float values as one plain value type.
 */
using System.Drawing;

internal struct CapGeo
{
    public Rectangle R;
    public float BaseH;
    public float Left;
    public float Right;
    public float Grow;
}

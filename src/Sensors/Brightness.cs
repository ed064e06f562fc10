/*
 * Orders light levels from darkest to brightest as ascending integer values.
 */
namespace Sensors
{
    public enum Brightness
    {
        Dark = 0,
        Dim = 1,
        Normal = 2,
        Bright = 3
    }
}

/*
 * Names sensor kinds as unsigned 32-bit identifiers; light sensing is 2.
 */
namespace Sensors
{
    public enum HTCSensor : uint
    {
        Something = 0,
        GSensor = 1,
        Light = 2,
        Another = 3
    }
}

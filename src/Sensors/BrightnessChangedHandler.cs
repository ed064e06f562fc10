/*
 * Callback that receives the light sensor whose brightness level changed.
 */
namespace Sensors
{
    public delegate void BrightnessChangedHandler(ILightSensor sender);
}

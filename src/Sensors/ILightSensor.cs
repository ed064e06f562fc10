/*
 * Disposable light sensor contract: numeric reading, coarse level, and level-change notification.
 */
using System;

namespace Sensors
{
    public interface ILightSensor : IDisposable
    {
        double GetLumens();
        Brightness Brightness { get; }
        event BrightnessChangedHandler BrightnessChanged;
    }
}

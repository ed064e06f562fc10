using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Sensors
{
    /// <summary>
    /// The light sensor of HTC devices, read through the sensor driver HTCSensorSDK.dll. It reads
    /// itself every 500 ms until it is disposed and raises BrightnessChanged when the band of a
    /// reading differs from the one before.
    /// </summary>
    public class HTCLightSensor : ILightSensor
    {
        [DllImport("HTCSensorSDK.dll")]
        private static extern IntPtr HTCSensorOpen(HTCSensor sensor);

        [DllImport("HTCSensorSDK.dll")]
        private static extern int HTCSensorGetDataOutput(IntPtr handle, out HTCLightSensorData data);

        [DllImport("HTCSensorSDK.dll")]
        private static extern int HTCSensorClose(IntPtr handle);

        private IntPtr handle;
        private Brightness lastBrightness;
        private Timer timer;

        public event BrightnessChangedHandler BrightnessChanged;

        public HTCLightSensor()
        {
            this.handle         = HTCSensorOpen(HTCSensor.Light);
            this.lastBrightness = this.Brightness;
            this.timer          = new Timer(this.timer_Tick, null, 500, 500);
        }

        public double GetLumens()
        {
            HTCLightSensorData data;
            HTCSensorGetDataOutput(this.handle, out data);
            return data.Luminance;
        }

        /// <summary>
        /// Four equal bands of the byte's range: 0-63 Dark, 64-127 Dim, 128-191 Normal, 192-255 Bright.
        /// </summary>
        public Brightness Brightness
        {
            get { return (Brightness)((int)this.GetLumens() / 64); }
        }

        private void timer_Tick(object state)
        {
            BrightnessChangedHandler handler = null;
            lock (this)
            {
                if (this.timer == null)
                    return;
                Brightness brightness = this.Brightness;
                if (brightness != this.lastBrightness)
                {
                    this.lastBrightness = brightness;
                    handler             = this.BrightnessChanged;
                }
            }
            if (handler != null)
                handler(this);
        }

        public void Dispose()
        {
            lock (this)
            {
                if (this.timer == null)
                    return;
                this.timer.Dispose();
                this.timer = null;
                HTCSensorClose(this.handle);
            }
        }
    }
}

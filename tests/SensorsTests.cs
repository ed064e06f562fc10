/*
 * Checks HTCLightSensor against the "light" file of the device folder: how readings map to the
 * four bands, and when BrightnessChanged fires.
 */
using System.Threading;
using Sensors;
using Xunit;

namespace GLight.Tests
{
    public class SensorsTests : Harness
    {
        [Fact]
        public void ReadingsFallIntoFourEqualBands()
        {
            // These are the edges of each 64-wide band: 63/64 = 0 Dark, 64/64 = 1 Dim, 191/64 = 2
            // Normal, 192/64 and 255/64 = 3 Bright.
            int[] readings       = { 0, 63, 64, 127, 128, 191, 192, 255 };
            Brightness[] bands   = { Brightness.Dark, Brightness.Dark, Brightness.Dim, Brightness.Dim, Brightness.Normal, Brightness.Normal, Brightness.Bright, Brightness.Bright };
            using (ILightSensor sensor = new HTCLightSensor())
            {
                for (int i = 0; i < readings.Length; i++)
                {
                    this.Set("light", readings[i]);
                    Assert.Equal(readings[i], sensor.GetLumens());
                    Assert.Equal(bands[i], sensor.Brightness);
                }
            }
        }

        [Fact]
        public void BrightnessChangedIsRaisedOnANewBandUntilDisposed()
        {
            this.Set("light", 10);
            int raised          = 0;
            ILightSensor sender = null;
            ILightSensor sensor = new HTCLightSensor();
            sensor.BrightnessChanged += s => { sender = s; raised++; };

            // 50 is still in Dark, the band of the first reading 10, so two or more 500 ms ticks
            // raise nothing.
            this.Set("light", 50);
            Thread.Sleep(1200);
            Assert.Equal(0, raised);

            // 200 is Bright, a new band, so exactly one event follows, with the sensor as sender.
            this.Set("light", 200);
            Thread.Sleep(1200);
            Assert.Equal(1, raised);
            Assert.Same(sensor, sender);

            // Dispose stops the timer, so the change to Dark raises nothing.
            sensor.Dispose();
            this.Set("light", 0);
            Thread.Sleep(1200);
            Assert.Equal(1, raised);
        }
    }
}

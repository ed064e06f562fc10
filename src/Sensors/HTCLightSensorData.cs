namespace Sensors
{
    /// <summary>
    /// Luminance is a single byte, so readings range from 0 to 255.
    /// </summary>
    public struct HTCLightSensorData
    {
        public int Reserved0;
        public byte Luminance; // holds the amount of light being received by the sensor.
    }
}

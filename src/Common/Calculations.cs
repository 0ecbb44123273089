namespace HTControl.Common
{
    /// <summary>
    /// Converts the boards' raw 12-bit readings to physical values.
    /// </summary>
    public static class Calculations
    {
        public static double CalculatePressure(ushort raw, double maxValue)
        {
            return raw * maxValue / Constants.ChannelResolution;
        }

        public static double CalculatePWM(ushort raw, double maxPWM)
        {
            return raw * maxPWM / Constants.PWMResolution;
        }
    }
}

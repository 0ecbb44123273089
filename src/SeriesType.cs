/*
 * Six series kinds: channel and PWM, each with a base form and M1 and M2 variants.
 */
namespace HTControl
{
    public enum SeriesType
    {
        Channel = 0,
        ChannelM1 = 1,
        ChannelM2 = 2,
        PWM = 3,
        PWMM1 = 4,
        PWMM2 = 5
    }
}

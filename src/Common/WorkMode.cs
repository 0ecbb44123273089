namespace HTControl.Common
{
    /// <summary>
    /// The ways a profile's steps are run.
    /// </summary>
    public enum WorkMode
    {
        Manual,
        Auto,
        Auto2,
        DataCollect,
        SolenoidTest,
        EPILOG
    }

    public static class WorkModeExtensions
    {
        /// <summary>
        /// The name the operator sees for a mode.
        /// </summary>
        public static string GetModeNameByModeType(this WorkMode mode)
        {
            switch (mode)
            {
                case WorkMode.Manual:
                    return "Manual";
                case WorkMode.Auto:
                    return "Auto";
                case WorkMode.Auto2:
                    return "Auto 2";
                case WorkMode.DataCollect:
                    return "Data collection";
                case WorkMode.SolenoidTest:
                    return "Solenoid test";
                default:
                    return "Epilog";
            }
        }
    }
}

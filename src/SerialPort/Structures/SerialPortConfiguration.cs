namespace HTControl.SerialPort.Structures
{
    /// <summary>
    /// One SerialPort element of MainConfiguration.xml. Index 0 is board 1, Index 1 is board 2.
    /// </summary>
    public class SerialPortConfiguration
    {
        public string PortName { get; set; }

        /// <summary>
        /// 460800 when the BAUDRATE attribute is absent.
        /// </summary>
        public int BaudRate { get; set; } = 460800;

        public int Index { get; set; }
    }
}

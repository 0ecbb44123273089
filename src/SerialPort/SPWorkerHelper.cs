using HTControl.SerialPort.Interfaces;

namespace HTControl.SerialPort
{
    public static class SPWorkerHelper
    {
        /// <summary>
        /// Sends the 16 solenoid percentages: 0–7 to board 1, 8–15 to board 2.
        /// </summary>
        public static void SendAllSolenoidsValues(ISPWorker worker, ushort[] percents)
        {
            worker.SendComandSerial1(Commands.SolenoidValuesCommand(percents, 0));
            worker.SendComandSerial2(Commands.SolenoidValuesCommand(percents, 8));
        }
    }
}

using HTControl.SerialPort.Structures;
using System;
using System.Collections.Generic;

namespace HTControl.SerialPort.Interfaces
{
    /// <summary>
    /// The link to the two controller boards: board 1 drives solenoids 0–7 and reads pressures 0–7,
    /// board 2 solenoids 8–15 and pressures 8–15.
    /// </summary>
    public interface ISPWorker
    {
        /// <summary>
        /// Raised by the first B frame since ResetTestFlags.
        /// </summary>
        event EventHandler TestStart;

        /// <summary>
        /// Raised once when every board that sent B since ResetTestFlags has sent its E.
        /// </summary>
        event EventHandler TestStop;

        /// <summary>
        /// Raised by the first broken frame since ResetDataSyncError.
        /// </summary>
        event EventHandler DataSyncError;

        bool IsSerialPort1Opened { get; }
        bool IsSerialPort2Opened { get; }

        /// <summary>
        /// Sent with SyncTimeCounters: true makes the boards count down.
        /// </summary>
        bool IsNegativeTimeCounter { get; set; }

        /// <summary>
        /// While set, frames received during a run go into the collection buffers.
        /// </summary>
        bool IsCollectData { get; set; }

        /// <summary>
        /// Set by a broken frame; frames are dropped until ResetDataSyncError.
        /// </summary>
        bool IsDataSyncError { get; }

        /// <summary>
        /// Opens the ports (Index 0 board 1, Index 1 board 2). rmsDepth is the number of current
        /// samples the live RMS is taken over.
        /// </summary>
        void LoadSerialPortConfig(List<SerialPortConfiguration> configuration, int rmsDepth);

        void SendComandSerial1(byte[] command);
        void SendComandSerial2(byte[] command);
        void SendStartDataExchange();
        void SendStopDataExchange();
        void SendStopWork();
        void DiscardInBuffer();
        void DiscardOutBuffer();
        void ResetDataSyncError();

        /// <summary>
        /// Empties both collection buffers.
        /// </summary>
        void ResetBuffer();

        /// <summary>
        /// Forgets the B and E frames seen so far, so the next B raises TestStart again.
        /// </summary>
        void ResetTestFlags();

        /// <summary>
        /// Sets both boards' time counters to ms, counting down when IsNegativeTimeCounter is set.
        /// </summary>
        void SyncTimeCounters(int ms);

        SPWorkerStates GetStates();

        /// <summary>
        /// The pressure buffer as frames × 16 channels in slot order (slot = time/2 − 1), 65535
        /// where nothing was stored.
        /// </summary>
        ushort[] ReturnAllResult();

        /// <summary>
        /// The current buffer as frames × 16 channels in slot order (slot = time/10 − 1), 65535
        /// where nothing was stored.
        /// </summary>
        ushort[] ReturnAllPWMResult();
    }
}

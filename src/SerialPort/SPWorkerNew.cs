/*
 * Talks to two controller boards over serial ports. LoadSerialPortConfig opens the ports and
 * starts one background reader thread per port. Each thread hands raw bytes to its BoardReader,
 * which cuts them into 23-byte frames, checks them and applies them to the shared live values, the
 * RMS windows and the two SampleBuffers. That shared state is read and written under _lock, and
 * the getters return copies taken under it. Commands go out through Write, which locks each port
 * object on its own. Test and sync-error events fire on a reader thread; ResetTestFlags,
 * ResetDataSyncError and ResetBuffer re-arm them between runs.
 */
using HTControl.SerialPort.Interfaces;
using HTControl.SerialPort.Structures;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace HTControl.SerialPort
{
    /// <summary>
    /// The worker for the two controller boards. Each open port has a reader thread that hands
    /// the received bytes to that board's BoardReader; events are raised from that thread. All
    /// state is guarded by one lock. Board → PC frame, 23 bytes: 0xAA, type, int32 time (ms),
    /// 8 × uint16, XOR of the 21 bytes after 0xAA.
    /// </summary>
    public class SPWorkerNew : ISPWorker, IDisposable
    {
        private const byte FrameStart = 0xAA;
        private const int FrameLength = 23;
        /// <summary>
        /// Marks a channel with no sample in a frame: such values leave the live arrays unchanged,
        /// and the same value fills every SampleBuffer cell nothing was written to.
        /// </summary>
        private const ushort NoSample = 65535;
        /// <summary>
        /// Subtracted from each current sample before squaring, so a sample of exactly 4096 adds
        /// nothing to the RMS.
        /// </summary>
        private const int PWMCentre = 4096;

        private readonly object _lock = new object();
        private readonly System.IO.Ports.SerialPort[] _ports = new System.IO.Ports.SerialPort[2];
        private readonly Thread[] _threads = new Thread[2];
        private readonly BoardReader[] _boards;
        private readonly ushort[] _lastResults = new ushort[16];
        private readonly ushort[] _lastPWMResults = new ushort[16];
        /// <summary>
        /// One window per channel 0–15, never holding more than _rmsDepth samples after
        /// AddPWMSample returns.
        /// </summary>
        private readonly Queue<ushort>[] _pwmWindows = Enumerable.Range(0, 16).Select(i => new Queue<ushort>()).ToArray();
        private readonly SampleBuffer _dataBuffer = new SampleBuffer();
        private readonly SampleBuffer _pwmBuffer = new SampleBuffer();
        private int _rmsDepth = 10;
        /// <summary>
        /// Together with _testStopped, makes TestStart and TestStop fire at most once each until
        /// ResetTestFlags clears them.
        /// </summary>
        private bool _testStarted;
        private bool _testStopped;
        private bool _isDataSyncError;
        /// <summary>
        /// Volatile because the reader threads poll it without taking _lock.
        /// </summary>
        private volatile bool _isRunning;

        public event EventHandler TestStart;
        public event EventHandler TestStop;
        public event EventHandler DataSyncError;

        public SPWorkerNew()
        {
            // Reader 0 belongs to port 0 and reader 1 to port 1; Index also picks the board's
            // block of eight channels.
            _boards = new[] { new BoardReader(this, 0), new BoardReader(this, 1) };
        }

        /// <summary>
        /// Frame reader of board 1 (pressures and solenoids 0–7).
        /// </summary>
        internal BoardReader Board1 { get { return _boards[0]; } }

        /// <summary>
        /// Frame reader of board 2 (pressures and solenoids 8–15).
        /// </summary>
        internal BoardReader Board2 { get { return _boards[1]; } }

        public bool IsSerialPort1Opened { get { return IsOpen(0); } }
        public bool IsSerialPort2Opened { get { return IsOpen(1); } }
        public bool IsNegativeTimeCounter { get; set; }
        public bool IsCollectData { get; set; }

        public bool IsDataSyncError
        {
            get { lock (_lock) { return _isDataSyncError; } }
        }

        /// <summary>
        /// Opens each configured port (8N1) and starts its reader thread. A port that fails to
        /// open stays closed and its sends are dropped.
        /// </summary>
        public void LoadSerialPortConfig(List<SerialPortConfiguration> configuration, int rmsDepth)
        {
            lock (_lock)
            {
                _rmsDepth = rmsDepth;
            }
            _isRunning = true;
            // A null list opens nothing but still sets _isRunning.
            foreach (SerialPortConfiguration config in configuration ?? new List<SerialPortConfiguration>())
            {
                // An index other than 0 or 1 is skipped, and so is a second entry for a port
                // already open, so the first entry for each board wins.
                if (config.Index < 0 || config.Index > 1 || _ports[config.Index] != null)
                    continue;
                System.IO.Ports.SerialPort port = null;
                try
                {
                    port = new System.IO.Ports.SerialPort(config.PortName, config.BaudRate, Parity.None, 8, StopBits.One);
                    // The short read timeout makes Read throw TimeoutException every 100 ms
                    // without data, which lets ReadLoop recheck _isRunning.
                    port.ReadTimeout = 100;
                    port.WriteTimeout = 500;
                    port.Open();
                }
                catch (Exception)
                {
                    // The slot stays null, so IsOpen reports false and Write silently drops that
                    // board's commands.
                    port?.Dispose();
                    continue;
                }
                _ports[config.Index] = port;
                _threads[config.Index] = new Thread(ReadLoop) { IsBackground = true, Name = "SPWorker reader " + config.Index };
                // The board index is passed as the thread's start argument and read back in
                // ReadLoop.
                _threads[config.Index].Start(config.Index);
            }
        }

        public void SendComandSerial1(byte[] command)
        {
            Write(0, command);
        }

        public void SendComandSerial2(byte[] command)
        {
            Write(1, command);
        }

        public void SendStartDataExchange()
        {
            SendToBoth(Commands.StartDataExchangeCommand());
        }

        public void SendStopDataExchange()
        {
            SendToBoth(Commands.StopDataExchangeCommand());
        }

        public void SendStopWork()
        {
            SendToBoth(Commands.StopWorkCommand());
        }

        public void SyncTimeCounters(int ms)
        {
            SendToBoth(Commands.TimeCounterCommand(ms, IsNegativeTimeCounter));
        }

        /// <summary>
        /// Drops the bytes waiting in both ports and any partly read frame.
        /// </summary>
        public void DiscardInBuffer()
        {
            lock (_lock)
            {
                // Feed holds _lock for a whole chunk, so this reset never lands in the middle of a
                // chunk being framed.
                foreach (var port in OpenPorts())
                    port.DiscardInBuffer();
                foreach (var board in _boards)
                    board.Reset();
            }
        }

        public void DiscardOutBuffer()
        {
            foreach (var port in OpenPorts())
            {
                // Same lock object as Write, so discarding never interleaves with a packet being
                // written.
                lock (port)
                {
                    port.DiscardOutBuffer();
                }
            }
        }

        public void ResetDataSyncError()
        {
            lock (_lock)
            {
                _isDataSyncError = false;
            }
        }

        public void ResetBuffer()
        {
            lock (_lock)
            {
                _dataBuffer.Clear();
                _pwmBuffer.Clear();
            }
        }

        public void ResetTestFlags()
        {
            lock (_lock)
            {
                _testStarted = false;
                _testStopped = false;
                // The per-board flags must go too: a board left Ended from the last run would
                // otherwise count as finished in the next stop check.
                foreach (var board in _boards)
                    board.Began = board.Ended = board.InRun = false;
            }
        }

        public SPWorkerStates GetStates()
        {
            lock (_lock)
            {
                // Only boards with an open port are averaged, using integer division: times 1000
                // and 1003 give 2003 / 2 = 1001.
                var openTimes = _boards.Where(b => IsOpen(b.Index)).Select(b => b.Time).ToList();
                return new SPWorkerStates
                {
                    LastResults = (ushort[])_lastResults.Clone(),
                    LastPWMResults = (ushort[])_lastPWMResults.Clone(),
                    ExpectedTime1 = _boards[0].Time,
                    ExpectedTime2 = _boards[1].Time,
                    ExpectedTime = openTimes.Count > 0 ? openTimes.Sum() / openTimes.Count : 0
                };
            }
        }

        public ushort[] ReturnAllResult()
        {
            lock (_lock)
            {
                return _dataBuffer.ToArray();
            }
        }

        public ushort[] ReturnAllPWMResult()
        {
            lock (_lock)
            {
                return _pwmBuffer.ToArray();
            }
        }

        /// <summary>
        /// Stops the reader threads and closes the ports.
        /// </summary>
        public void Dispose()
        {
            _isRunning = false;
            for (int i = 0; i < 2; i++)
            {
                // Once _isRunning is false, a reader leaves at its next read timeout; the wait is
                // capped at one second, and Close then makes any pending Read throw so the thread
                // returns.
                _threads[i]?.Join(1000);
                _ports[i]?.Close();
                _ports[i] = null;
            }
        }

        private bool IsOpen(int board)
        {
            var port = _ports[board];
            return port != null && port.IsOpen;
        }

        private IEnumerable<System.IO.Ports.SerialPort> OpenPorts()
        {
            // Materialised so callers iterate a fixed list even if a port closes meanwhile.
            return _ports.Where((p, i) => IsOpen(i)).ToList();
        }

        private void SendToBoth(byte[] command)
        {
            Write(0, command);
            Write(1, command);
        }

        /// <summary>
        /// Writes to an open port; to a closed port, or when the write fails, the packet is dropped.
        /// </summary>
        private void Write(int board, byte[] command)
        {
            var port = _ports[board];
            if (port == null)
                return;
            // Writers from different threads take this per-port lock, so two packets never mix
            // their bytes on the wire.
            lock (port)
            {
                try
                {
                    port.Write(command, 0, command.Length);
                }
                catch (Exception)
                {
                }
            }
        }

        private void ReadLoop(object state)
        {
            int index = (int)state;
            var port = _ports[index];
            byte[] buffer = new byte[512];
            while (_isRunning)
            {
                int count;
                try
                {
                    // A read may return part of a frame or several frames; BoardReader keeps its
                    // position across calls.
                    count = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    // The port was closed or lost.
                    return;
                }
                // Called without _lock held; Feed takes the lock itself.
                _boards[index].Feed(buffer, count);
            }
        }

        /// <summary>
        /// Adds a current sample to the channel's window of the last rmsDepth samples and returns
        /// the RMS of (sample − 4096) over the window. The caller holds the lock.
        /// </summary>
        private ushort AddPWMSample(int channel, ushort sample)
        {
            var window = _pwmWindows[channel];
            window.Enqueue(sample);
            // If rmsDepth was lowered, this also trims older samples down to the new depth.
            while (window.Count > _rmsDepth)
                window.Dequeue();
            double sum = window.Sum(s => (double)(s - PWMCentre) * (s - PWMCentre));
            // With rmsDepth 2 and samples 4196 and 3996, both deviations square to 10000, the mean
            // is 10000 and the result is 100; fractions are truncated by the cast.
            return (ushort)Math.Sqrt(sum / window.Count);
        }

        /// <summary>
        /// Splits one board's byte stream into frames and applies them. Feed is called with
        /// whatever the port delivered; a frame may span calls.
        /// </summary>
        internal sealed class BoardReader
        {
            private readonly SPWorkerNew _owner;
            private readonly byte[] _frame = new byte[FrameLength];
            private int _position;

            public BoardReader(SPWorkerNew owner, int index)
            {
                _owner = owner;
                Index = index;
            }

            public int Index { get; }
            public long Time { get; private set; }
            public bool Began { get; set; }
            public bool Ended { get; set; }
            public bool InRun { get; set; }

            public void Reset()
            {
                _position = 0;
            }

            /// <summary>
            /// Reads count bytes of buffer. Events are raised after the lock is released, in the
            /// order their frames came.
            /// </summary>
            internal void Feed(byte[] buffer, int count)
            {
                // Events are queued here while _lock is held and raised only after it is released.
                var raised = new List<EventHandler>();
                lock (_owner._lock)
                {
                    for (int i = 0; i < count; i++)
                    {
                        byte value = buffer[i];
                        // Hunting for a frame start: every stray byte is a sync error, though only
                        // the first one raises the event.
                        if (_position == 0 && value != FrameStart)
                        {
                            SyncError(raised);
                            continue;
                        }
                        // The second byte must be one of the four frame types that Apply handles.
                        if (_position == 1 && "DWBE".IndexOf((char)value) < 0)
                        {
                            SyncError(raised);
                            // A second 0xAA may be the start of the real frame.
                            _position = value == FrameStart ? 1 : 0;
                            continue;
                        }
                        // _frame[0] still holds the 0xAA from the earlier byte, which is why
                        // setting _position to 1 above is enough to resynchronise.
                        _frame[_position++] = value;
                        if (_position < FrameLength)
                            continue;
                        _position = 0;
                        byte checksum = 0;
                        // The XOR covers bytes 1 to 21 (type, time and values) and leaves out the
                        // start byte and the checksum byte itself.
                        for (int j = 1; j < FrameLength - 1; j++)
                            checksum ^= _frame[j];
                        // _position is already 0, so a bad frame just restarts the hunt. While the
                        // sync-error flag is set, good frames are checked but not applied until
                        // ResetDataSyncError.
                        if (checksum != _frame[FrameLength - 1])
                            SyncError(raised);
                        else if (!_owner._isDataSyncError)
                            Apply(raised);
                    }
                }
                // Each delegate was captured when its frame was handled, so it is null if nobody
                // was subscribed then.
                foreach (var handler in raised)
                    handler?.Invoke(_owner, EventArgs.Empty);
            }

            private void SyncError(List<EventHandler> raised)
            {
                // Only the first error after a reset sets the flag and queues DataSyncError.
                if (_owner._isDataSyncError)
                    return;
                _owner._isDataSyncError = true;
                raised.Add(_owner.DataSyncError);
            }

            /// <summary>
            /// Applies the frame in _frame; the caller holds the lock.
            /// </summary>
            private void Apply(List<EventHandler> raised)
            {
                // Little-endian bytes 2–5: the bytes 0x10, 0x27, 0, 0 give 10000 ms.
                int time = _frame[2] | _frame[3] << 8 | _frame[4] << 16 | _frame[5] << 24;
                ushort[] values = new ushort[8];
                for (int i = 0; i < 8; i++)
                    values[i] = (ushort)(_frame[6 + 2 * i] | _frame[7 + 2 * i] << 8);
                // Board 0 writes channels 0–7 and board 1 writes channels 8–15 of the 16-wide
                // arrays.
                int firstChannel = 8 * Index;
                // Only frames between this board's B and E frames are stored, and only while
                // collection is switched on.
                bool collect = _owner.IsCollectData && InRun;
                switch ((char)_frame[1])
                {
                    case 'D':
                        // The board's time advances only on D frames.
                        Time = time;
                        for (int i = 0; i < 8; i++)
                        {
                            if (values[i] != NoSample)
                                _owner._lastResults[firstChannel + i] = values[i];
                        }
                        if (collect)
                            _owner._dataBuffer.Put(time / Constants.ChannelsDataPeriod - 1, firstChannel, values);
                        break;
                    case 'W':
                        for (int i = 0; i < 8; i++)
                        {
                            if (values[i] != NoSample)
                                _owner._lastPWMResults[firstChannel + i] = _owner.AddPWMSample(firstChannel + i, values[i]);
                        }
                        if (collect)
                            _owner._pwmBuffer.Put(time / Constants.PWMDataPeriod - 1, firstChannel, values);
                        break;
                    case 'B':
                        Began = InRun = true;
                        if (!_owner._testStarted)
                        {
                            _owner._testStarted = true;
                            raised.Add(_owner.TestStart);
                        }
                        break;
                    case 'E':
                        InRun = false;
                        // Ended copies Began, so an E frame that arrives before any B does not
                        // count as an end.
                        Ended = Began;
                        // TestStop waits until every board that began has ended. If both began and
                        // only board 1 has ended, nothing fires; when board 2 ends, it fires. A
                        // board that never sent B does not hold it back.
                        if (Began && !_owner._testStopped && _owner._boards.All(b => !b.Began || b.Ended))
                        {
                            _owner._testStopped = true;
                            raised.Add(_owner.TestStop);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Frames × 16 channels, 65535 where nothing was stored.
        /// </summary>
        private sealed class SampleBuffer
        {
            private ushort[] _values = new ushort[0];
            private int _frames;

            public void Put(int slot, int firstChannel, ushort[] values)
            {
                if (slot < 0)
                    return;
                if (slot >= _frames)
                {
                    // The array grows only when the new slot is past its capacity. Growth is at
                    // least double and at least 16384 cells: the first Put gets 1024 frames; slot
                    // 1500 needs 24016 cells and gets 32768.
                    if ((slot + 1) * 16 > _values.Length)
                    {
                        int oldLength = _values.Length;
                        Array.Resize(ref _values, Math.Max((slot + 1) * 16, Math.Max(oldLength * 2, 16 * 1024)));
                        // The new cells start as 65535, so frames or half-frames never written
                        // read back as empty.
                        for (int i = oldLength; i < _values.Length; i++)
                            _values[i] = NoSample;
                    }
                    // _frames is the highest slot written plus one; slots below it are overwritten
                    // in place.
                    _frames = slot + 1;
                }
                // Copies the board's eight values into its half of the 16-channel row.
                Array.Copy(values, 0, _values, slot * 16 + firstChannel, values.Length);
            }

            public ushort[] ToArray()
            {
                // Only the used frames are returned, not the spare capacity.
                ushort[] result = new ushort[_frames * 16];
                Array.Copy(_values, result, result.Length);
                return result;
            }

            public void Clear()
            {
                _values = new ushort[0];
                _frames = 0;
            }
        }
    }
}

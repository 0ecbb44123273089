/*
 * Tests for the serial protocol in both directions. Packet builders (Commands, AOViewModelSummary,
 * Step) must produce PC-to-board arrays that start with 0x55, followed by a type byte, a payload
 * and an XOR checksum. Board-to-PC frames built by Frame are pushed through
 * SPWorkerNew.BoardReader.Feed, and the tests then check the worker's latest values, collected
 * buffers, events and error flag. Each worker test makes its own SPWorkerNew inside a using block,
 * so no state carries over between tests. Only the last test names a port, and that port cannot be
 * opened.
 */
using HTControl.Common.Entities;
using HTControl.SerialPort;
using HTControl.SerialPort.Structures;
using HTControl.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace HTControl.Tests
{
    public class SerialPortTests
    {
        /// <summary>
        /// A board → PC frame: 0xAA, type, int32 time, 8 × uint16, XOR of the 21 bytes after 0xAA.
        /// </summary>
        private static byte[] Frame(char type, int time, params ushort[] values)
        {
            // The char cast keeps only the low byte of the type, so 'D' becomes 0x44.
            var frame = new List<byte> { 0xAA, (byte)type };
            // BitConverter writes in the host's byte order, so these frames match the board's
            // layout only on little-endian hosts.
            frame.AddRange(BitConverter.GetBytes(time));
            // Values left out are padded with 0, so every frame is 23 bytes: 1 + 1 + 4 + 16 +
            // checksum.
            for (int i = 0; i < 8; i++)
                frame.AddRange(BitConverter.GetBytes(i < values.Length ? values[i] : (ushort)0));
            // Skip(1) leaves 0xAA out of the checksum. In Frame('B', 0) every other byte is zero,
            // so the checksum equals 'B'.
            frame.Add(frame.Skip(1).Aggregate((byte)0, (x, b) => (byte)(x ^ b)));
            return frame.ToArray();
        }

        private static void Feed(SPWorkerNew.BoardReader board, params byte[][] frames)
        {
            // Frames are joined into one chunk, so a single Feed call must split several frames
            // and handle each in order.
            byte[] bytes = frames.SelectMany(f => f).ToArray();
            board.Feed(bytes, bytes.Length);
        }

        private static ushort[] Eight(ushort value)
        {
            return Enumerable.Repeat(value, 8).ToArray();
        }

        [Theory]
        [InlineData(5.0, 2047)]
        [InlineData(-1.0, 0)]
        [InlineData(12.0, 4095)]
        public void AOCommandToSendMapsVoltsOntoTwelveBits(double volts, int expected)
        {
            // The three cases pin the scaling against a 10.0 range: 5 V gives 2047, and values
            // outside 0–10 clamp to 0 and 4095.
            var summary = new AOViewModelSummary(null);
            summary.SetAllValues(volts, 10.0, null, null);

            byte[] packet = summary.CommandToSend();

            // The value is sent low byte first: 2047 = 0x07FF gives lo 0xFF, hi 0x07.
            byte lo = (byte)expected, hi = (byte)(expected >> 8);
            // Seven bytes: header, type, value, the fixed 0x0FFF word, then the XOR of every byte
            // after 0x55.
            Assert.Equal(new byte[] { 0x55, (byte)'a', lo, hi, 0xFF, 0x0F, (byte)('a' ^ lo ^ hi ^ 0xFF ^ 0x0F) }, packet);
        }

        [Fact]
        public void StartCommandIsLittleEndianWithXorChecksum()
        {
            // Checksum: 's' ^ 0x02 ^ 0x01 ^ 0x04 ^ 0x03 = 0x73 ^ 0x04.
            Assert.Equal(new byte[] { 0x55, 0x73, 0x02, 0x01, 0x04, 0x03, 0x77 }, Commands.StartCommand(0x0102, 0x0304));
        }

        [Fact]
        public void SolenoidsConfigCommandCoversFourIndexesFromOffsetAndZeroesMissingOnes()
        {
            // The list is unordered and index 0 lies outside the window, so the command must pick
            // entries by Index, not by list position.
            var solenoids = new List<Solenoid>
            {
                new Solenoid { Index = 0, IsDC = true, MaxPWM = 9f },
                new Solenoid { Index = 6, IsDC = false, MaxPWM = 0.29f },
                new Solenoid { Index = 4, IsDC = true, MaxPWM = 1.5f }
            };

            // Offset 4 covers indexes 4–7 at three bytes each: the DC flag, then the value as two
            // bytes, low first.
            byte[] packet = Commands.SolenoidsConfigCommand(solenoids, 4, 'j');

            // Index 4: DC, 150; 5: missing; 6: not DC, 29 (0.29·100 rounded, not truncated to 28); 7: missing.
            byte[] payload = { 1, 150, 0, 0, 0, 0, 0, 29, 0, 0, 0, 0 };
            // Header plus 12 payload bytes are compared first; the checksum byte is checked on its
            // own.
            Assert.Equal(new byte[] { 0x55, (byte)'j' }.Concat(payload).ToArray(), packet.Take(14).ToArray());
            // The checksum seed is 'j', so it covers the type byte and the payload, not 0x55.
            Assert.Equal(payload.Aggregate((byte)'j', (x, b) => (byte)(x ^ b)), packet[14]);
            // Nothing may follow the checksum.
            Assert.Equal(15, packet.Length);
        }

        [Fact]
        public void StepHalvesCarryEachBoardsEightSolenoids()
        {
            // Duration is in seconds: 1.5 becomes 1500 ms in the packet.
            var step = new Step
            {
                Duration = 1.5f,
                SolenoidPercentValues = new List<SolenoidPercentValue>
                {
                    new SolenoidPercentValue { Index = 1, PercentValue = 30 },
                    new SolenoidPercentValue { Index = 9, PercentValue = 70 }
                }
            };

            // CommandP1 holds indexes 0–7 and CommandP2 holds 8–15, so index 9 sits at position 1
            // of the second half.
            Assert.Equal(Commands.StepCommand(3, 1500, new byte[] { 0, 30, 0, 0, 0, 0, 0, 0 }), step.CommandP1(3));
            Assert.Equal(Commands.StepCommand(3, 1500, new byte[] { 0, 70, 0, 0, 0, 0, 0, 0 }), step.CommandP2(3));
            // 'S', slot 3, 1500 ms = 0x05DC.
            Assert.Equal(new byte[] { 0x55, (byte)'S', 3, 0, 0xDC, 0x05, 0, 0 }, step.CommandP1(3).Take(8).ToArray());
        }

        [Fact]
        public void PressureFrameUpdatesLastResultsAndTimes()
        {
            using (var worker = new SPWorkerNew())
            {
                Feed(worker.Board1, Frame('D', 100, 1, 2, 3, 4, 5, 6, 7, 8));
                // Board 2 feeds channels 8–15. The 65535 in the first frame shows a no-sample
                // value is skipped even before any real sample arrives.
                Feed(worker.Board2, Frame('D', 96, 9, 65535, 11, 12, 13, 14, 15, 16));
                // 65535 means no sample: channel 9 keeps its value.
                Feed(worker.Board2, Frame('D', 98, 65535, 65535, 65535, 65535, 65535, 65535, 65535, 65535));

                var states = worker.GetStates();
                // Channel 9 never got a real sample and keeps its initial 0.
                Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 11, 12, 13, 14, 15, 16 }, states.LastResults);
                Assert.Equal(100, states.ExpectedTime1);
                // The all-65535 frame still moves the board's time to 98, even though it changes
                // no value.
                Assert.Equal(98, states.ExpectedTime2);
                Assert.False(worker.IsDataSyncError);
            }
        }

        [Fact]
        public void CollectedFramesComeBackInSlotOrderWithGaps()
        {
            using (var worker = new SPWorkerNew())
            {
                // Stored only while IsCollectData is set and the board is between its B and E.
                worker.IsCollectData = true;
                // Board 1 has seen no B yet, so the value 98 is not stored.
                Feed(worker.Board1, Frame('D', 2, Eight(98)));
                worker.IsCollectData = false;
                // After B but with IsCollectData off, the value 97 is dropped.
                Feed(worker.Board1, Frame('B', 0), Frame('D', 2, Eight(97)));
                worker.IsCollectData = true;
                // Frames may arrive out of time order: time 6 fills slot 2 and time 2 fills slot
                // 0.
                Feed(worker.Board1, Frame('D', 6, Eight(30)), Frame('D', 2, Eight(10)));
                // Time 4 fills slot 1 for board 2. The frame after E (value 96) is ignored.
                Feed(worker.Board2, Frame('B', 0), Frame('D', 4, Eight(20)), Frame('E', 4), Frame('D', 2, Eight(96)));

                // The buffer has as many rows as the highest slot + 1. A board with no frame for a
                // row gets 65535 in that row.
                ushort[] result = worker.ReturnAllResult();

                // Slot = time/2 − 1: three frames of 16 channels.
                Assert.Equal(48, result.Length);
                Assert.Equal(Eight(10).Concat(Eight(65535)), result.Take(16));
                Assert.Equal(Eight(65535).Concat(Eight(20)), result.Skip(16).Take(16));
                Assert.Equal(Eight(30).Concat(Eight(65535)), result.Skip(32));
                // No W frames arrived, so the PWM buffer stays empty.
                Assert.Empty(worker.ReturnAllPWMResult());

                worker.ResetBuffer();
                Assert.Empty(worker.ReturnAllResult());
            }
        }

        [Fact]
        public void CurrentFramesGiveRmsOverLastDepthSamplesAndFillPwmBuffer()
        {
            using (var worker = new SPWorkerNew())
            {
                // An empty port list opens nothing; 3 sets the window depth used below.
                worker.LoadSerialPortConfig(new List<SerialPortConfiguration>(), 3);
                worker.IsCollectData = true;
                // As with pressure data, W frames are buffered only after the board's B.
                Feed(worker.Board2, Frame('B', 0));
                // 4000 falls out of the window of 3; deviations 10, −10, 0 give √(200/3) ≈ 8.16.
                foreach (var (time, sample) in new[] { (10, 4000), (20, 4106), (30, 4086), (40, 4096) })
                    Feed(worker.Board2, Frame('W', time, (ushort)sample));

                var states = worker.GetStates();
                // √66.7 ≈ 8.16 is stored as 8, so the fraction is dropped.
                Assert.Equal(8, states.LastPWMResults[8]);
                // Channels 9–15 got raw 0: a deviation of 4096.
                Assert.Equal(4096, states.LastPWMResults[9]);
                // Board 1 sent no W frames, so its channels stay 0.
                Assert.Equal(0, states.LastPWMResults[0]);

                ushort[] pwm = worker.ReturnAllPWMResult();
                Assert.Equal(64, pwm.Length);
                // The four W frames fill four 16-channel rows. Board 2's channel 0 sits at offset
                // 8 in each row.
                Assert.Equal(new ushort[] { 4000, 4106, 4086, 4096 }, new[] { pwm[8], pwm[24], pwm[40], pwm[56] });
                // Columns of a board with no sample in a row hold 65535.
                Assert.Equal(65535, pwm[0]);
            }
        }

        [Fact]
        public void TestStartOnFirstBeginAndTestStopAfterEveryBegunBoardEnded()
        {
            using (var worker = new SPWorkerNew())
            {
                int starts = 0, stops = 0;
                worker.TestStart += (s, e) => starts++;
                worker.TestStop += (s, e) => stops++;

                Feed(worker.Board1, Frame('B', 0));
                Feed(worker.Board2, Frame('B', 0));
                // The second board's B does not raise TestStart again.
                Assert.Equal(1, starts);

                Feed(worker.Board1, Frame('E', 100));
                // Board 2 is still running, so TestStop waits.
                Assert.Equal(0, stops);
                Feed(worker.Board2, Frame('E', 100));
                Assert.Equal(1, stops);
                // A repeated E after the run ended raises nothing.
                Feed(worker.Board2, Frame('E', 100));
                Assert.Equal(1, stops);

                // After ResetTestFlags only board 1 runs: its E alone ends the run.
                worker.ResetTestFlags();
                // Board 2 has not begun since the reset, so its E is ignored.
                Feed(worker.Board2, Frame('E', 0));
                Assert.Equal(1, stops);
                // B and E arriving in one chunk raise both events in turn.
                Feed(worker.Board1, Frame('B', 0), Frame('E', 100));
                Assert.Equal(2, starts);
                Assert.Equal(2, stops);
            }
        }

        [Fact]
        public void BrokenFrameRaisesDataSyncErrorOnceAndFramesAreDroppedUntilReset()
        {
            using (var worker = new SPWorkerNew())
            {
                int errors = 0;
                worker.DataSyncError += (s, e) => errors++;
                byte[] bad = Frame('D', 2, Eight(1));
                // Index 22 is the checksum byte, and XOR with 0xFF guarantees a mismatch.
                bad[22] ^= 0xFF;

                Feed(worker.Board1, bad);
                Assert.True(worker.IsDataSyncError);
                Assert.Equal(1, errors);

                // A stray byte, an unknown type: no second event; a good frame is dropped.
                Feed(worker.Board1, new byte[] { 0x00 }, new byte[] { 0xAA, (byte)'Q' }, Frame('D', 4, Eight(5)));
                Assert.Equal(1, errors);
                // While the error flag is set, even a valid D frame is dropped.
                Assert.Equal(0, worker.GetStates().LastResults[0]);

                worker.ResetDataSyncError();
                Assert.False(worker.IsDataSyncError);
                Feed(worker.Board1, Frame('D', 6, Eight(7)));
                Assert.Equal(7, worker.GetStates().LastResults[0]);
                // After a reset, a new broken frame raises the event again, so it fires once per
                // error episode.
                Feed(worker.Board1, bad);
                Assert.Equal(2, errors);
            }
        }

        [Fact]
        public void PortThatCannotOpenStaysClosedAndSendsAreDropped()
        {
            using (var worker = new SPWorkerNew())
            {
                // The port name does not exist. Opening must fail without throwing, since the test
                // goes on.
                worker.LoadSerialPortConfig(new List<SerialPortConfiguration>
                {
                    new SerialPortConfiguration { PortName = "/dev/HTControlNoSuchPort", Index = 0 }
                }, 10);

                Assert.False(worker.IsSerialPort1Opened);
                Assert.False(worker.IsSerialPort2Opened);
                // Each of these calls must do nothing quietly while no port is open.
                worker.SendComandSerial1(Commands.StopCommand());
                worker.SendStartDataExchange();
                worker.SyncTimeCounters(100);
                worker.DiscardInBuffer();
                worker.DiscardOutBuffer();
                // ExpectedTime stays 0 after SyncTimeCounters(100) with no open port.
                Assert.Equal(0, worker.GetStates().ExpectedTime);
            }
        }
    }
}

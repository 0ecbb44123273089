using HTControl.Common.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HTControl.SerialPort
{
    /// <summary>
    /// PC → board packets: 0x55, the command letter, the payload (numbers little-endian) and a
    /// checksum byte, the XOR of the letter and the payload bytes.
    /// </summary>
    public static class Commands
    {
        public const byte PacketStart = 0x55;

        /// <summary>
        /// Analog outputs: two 12-bit values (0–4095).
        /// </summary>
        public static byte[] AOCommand(ushort first, ushort second)
        {
            var payload = new List<byte>();
            AddUInt16(payload, first);
            AddUInt16(payload, second);
            return Packet('a', payload);
        }

        /// <summary>
        /// Percentages of the eight solenoids percents[offset]..percents[offset + 7].
        /// </summary>
        public static byte[] SolenoidValuesCommand(ushort[] percents, int offset)
        {
            return Packet('v', percents.Skip(offset).Take(8).Select(p => (byte)p));
        }

        /// <summary>
        /// Runs the stored steps from slot first to slot last.
        /// </summary>
        public static byte[] StartCommand(ushort first, ushort last)
        {
            var payload = new List<byte>();
            AddUInt16(payload, first);
            AddUInt16(payload, last);
            return Packet('s', payload);
        }

        public static byte[] StopCommand()
        {
            return Packet('p', new byte[0]);
        }

        /// <summary>
        /// Ends any run and switches the outputs off.
        /// </summary>
        public static byte[] StopWorkCommand()
        {
            return Packet('w', new byte[0]);
        }

        public static byte[] StartDataExchangeCommand()
        {
            return Packet('D', new byte[0]);
        }

        public static byte[] StopDataExchangeCommand()
        {
            return Packet('d', new byte[0]);
        }

        /// <summary>
        /// Sets the board's time counter to ms; countDown makes it count down.
        /// </summary>
        public static byte[] TimeCounterCommand(int ms, bool countDown)
        {
            var payload = new List<byte>();
            AddUInt32(payload, (uint)ms);
            payload.Add(countDown ? (byte)1 : (byte)0);
            return Packet('t', payload);
        }

        /// <summary>
        /// For the solenoids with Index offset..offset+3: IsDC as one byte and MaxPWM·100 as
        /// uint16. An index with no solenoid in the list is sent as zeros.
        /// </summary>
        public static byte[] SolenoidsConfigCommand(List<Solenoid> solenoids, int offset, char letter)
        {
            var payload = new List<byte>();
            for (int index = offset; index < offset + 4; index++)
            {
                Solenoid solenoid = solenoids.FirstOrDefault(s => s.Index == index);
                payload.Add(solenoid != null && solenoid.IsDC ? (byte)1 : (byte)0);
                AddUInt16(payload, solenoid != null ? (ushort)Math.Round(solenoid.MaxPWM * 100.0) : (ushort)0);
            }
            return Packet(letter, payload);
        }

        /// <summary>
        /// The Frequency (Hz, uint16) of the solenoids with Index offset..offset+3; 0 for an index
        /// with no solenoid in the list.
        /// </summary>
        public static byte[] SolenoidFrequencyCommand(List<Solenoid> solenoids, int offset, char letter)
        {
            var payload = new List<byte>();
            for (int index = offset; index < offset + 4; index++)
            {
                Solenoid solenoid = solenoids.FirstOrDefault(s => s.Index == index);
                AddUInt16(payload, solenoid != null ? solenoid.Frequency : (ushort)0);
            }
            return Packet(letter, payload);
        }

        public static byte[] NegativePositiveCommand(bool isNegative)
        {
            return Packet('n', new[] { isNegative ? (byte)1 : (byte)0 });
        }

        public static byte[] CCMCommand(byte value)
        {
            return Packet('c', new[] { value });
        }

        /// <summary>
        /// Stores a step in slot: its duration in ms and the eight solenoid percentages of the
        /// board.
        /// </summary>
        public static byte[] StepCommand(ushort slot, uint durationMs, byte[] percents)
        {
            var payload = new List<byte>();
            AddUInt16(payload, slot);
            AddUInt32(payload, durationMs);
            payload.AddRange(percents);
            return Packet('S', payload);
        }

        /// <summary>
        /// A step of duration 0 with every solenoid at 0, which ends a run that reaches it.
        /// </summary>
        public static byte[] StopStep(ushort slot)
        {
            return StepCommand(slot, 0, new byte[8]);
        }

        private static void AddUInt16(List<byte> payload, ushort value)
        {
            payload.Add((byte)value);
            payload.Add((byte)(value >> 8));
        }

        private static void AddUInt32(List<byte> payload, uint value)
        {
            AddUInt16(payload, (ushort)value);
            AddUInt16(payload, (ushort)(value >> 16));
        }

        private static byte[] Packet(char letter, IEnumerable<byte> payload)
        {
            var packet = new List<byte> { PacketStart, (byte)letter };
            packet.AddRange(payload);
            byte checksum = 0;
            for (int i = 1; i < packet.Count; i++)
                checksum ^= packet[i];
            packet.Add(checksum);
            return packet.ToArray();
        }
    }
}

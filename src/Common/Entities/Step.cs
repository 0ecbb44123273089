using System;
using System.Collections.Generic;
using HTControl.SerialPort;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// One step of a scenario: how long it lasts and the solenoid duties during it.
    /// </summary>
    public class Step
    {
        /// <summary>
        /// Position in the scenario (0, 1, 2…).
        /// </summary>
        public ushort Index { get; set; }

        public string PeriodName { get; set; }

        /// <summary>
        /// In seconds.
        /// </summary>
        public float Duration { get; set; }

        /// <summary>
        /// The run pauses after this step and shows Message.
        /// </summary>
        public bool ShowMessage { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Part of the Auto mode loop.
        /// </summary>
        public bool IsLoop { get; set; }

        /// <summary>
        /// Part of the Auto2 mode loop.
        /// </summary>
        public bool IsLoop2 { get; set; }

        /// <summary>
        /// Bit i set: the pressure with Index i is highlighted during this step.
        /// </summary>
        public ushort PressureHighlightSettings { get; set; }

        /// <summary>
        /// A solenoid not listed is at 0 during this step.
        /// </summary>
        public List<SolenoidPercentValue> SolenoidPercentValues { get; set; }

        public AnalogOutputsSettings AOSettings { get; set; }

        public Step()
        {
            SolenoidPercentValues = new List<SolenoidPercentValue>();
            AOSettings = new AnalogOutputsSettings();
        }

        /// <summary>
        /// Duration in whole milliseconds, as the boards count it.
        /// </summary>
        internal long DurationMs
        {
            get { return (long)Math.Round(Duration * 1000.0); }
        }

        /// <summary>
        /// The step packet for board 1 (solenoids 0–7), stored in the given slot.
        /// </summary>
        public byte[] CommandP1(ushort position)
        {
            return Commands.StepCommand(position, (uint)DurationMs, GetPercents(0));
        }

        /// <summary>
        /// The step packet for board 2 (solenoids 8–15), stored in the given slot.
        /// </summary>
        public byte[] CommandP2(ushort position)
        {
            return Commands.StepCommand(position, (uint)DurationMs, GetPercents(8));
        }

        /// <summary>
        /// The percents of solenoids offset..offset+7; 0 for one the step does not list.
        /// </summary>
        private byte[] GetPercents(int offset)
        {
            byte[] percents = new byte[8];
            foreach (var value in SolenoidPercentValues)
            {
                if (value.Index >= offset && value.Index < offset + 8)
                {
                    percents[value.Index - offset] = (byte)value.PercentValue;
                }
            }
            return percents;
        }
    }
}

/*
 * Checks that MainConfig survives a save and LoadMainConfig, and that a failed save returns false.
 * It also checks which fallbacks apply to a missing file and to bad LIVEFRAMES and CCM values.
 * Further cases cover the mode dialog list, message show and hide, the solenoid tolerance test,
 * clamping of solenoid percents, the pressure band and raw-to-scale conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HTControl.Common;
using HTControl.SerialPort.Structures;
using HTControl.ViewModels;
using Xunit;

namespace HTControl.Tests
{
    public class CommonTests
    {
        private static string TempFile()
        {
            // Each test gets a unique file in the temp folder, so parallel runs do not collide.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        }

        [Fact]
        public void MainConfigSaveIsReadBackByLoadMainConfig()
        {
            string path = TempFile();
            // Every field is set away from its default, so a field that the file loses shows up as
            // a mismatch.
            var config = new MainConfig
            {
                SPConfiguration = new List<SerialPortConfiguration>
                {
                    new SerialPortConfiguration { PortName = "COM7", BaudRate = 57600, Index = 0 },
                    new SerialPortConfiguration { PortName = "COM8", BaudRate = 115200, Index = 1 }
                },
                AveragePointCount = 3,
                AveragePWMPointCount = 4,
                RMSPWM = 5,
                LIVEFRAMES = 6,
                CCM = 7,
                IsDebugMessage = true,
                IsSpamButtons = true
            };

            Assert.True(config.Save(path));
            MainConfig loaded = Configuration.LoadMainConfig(path);
            File.Delete(path);

            // Ports are compared as name:baud:index strings, which also checks their order.
            Assert.Equal(new[] { "COM7:57600:0", "COM8:115200:1" },
                loaded.SPConfiguration.Select(p => p.PortName + ":" + p.BaudRate + ":" + p.Index));
            Assert.Equal(new[] { 3, 4, 5, 6, 7 },
                new[] { loaded.AveragePointCount, loaded.AveragePWMPointCount, loaded.RMSPWM, loaded.LIVEFRAMES, (int)loaded.CCM });
            Assert.True(loaded.IsDebugMessage);
            Assert.True(loaded.IsSpamButtons);
        }

        [Fact]
        public void MainConfigSaveReportsAFileThatCannotBeWritten()
        {
            // The folder named by the new GUID does not exist, so the write must fail and Save
            // must report false.
            Assert.False(new MainConfig().Save(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.xml")));
        }

        /// <summary>
        /// A missing file gives 24 frames, but a value that is present and bad falls back to 10.
        /// The cases reject 0, 26 and text for LIVEFRAMES and keep 25; for CCM they reject 0, 256
        /// and −1 and keep 255.
        /// </summary>
        [Theory]
        [InlineData(null, null, 24, 10)]
        [InlineData("0", "0", 10, 10)]
        [InlineData("26", "256", 10, 10)]
        [InlineData("abc", "-1", 10, 10)]
        [InlineData("25", "255", 25, 255)]
        public void LoadMainConfigFallsBackForMissingFileAndOutOfRangeValues(string liveFrames, string ccm, int expectedFrames, int expectedCcm)
        {
            string path = TempFile();
            if (liveFrames != null)
            {
                // Only the port names are written, so baud rate and index must come from the
                // defaults.
                File.WriteAllText(path, "<MainConfiguration><SerialPortConfig><SerialPort NAME=\"COM1\" /><SerialPort NAME=\"COM2\" /></SerialPortConfig>"
                    + "<LIVEFRAMES COUNT=\"" + liveFrames + "\" /><CCM COUNT=\"" + ccm + "\" /></MainConfiguration>");
            }
            MainConfig loaded = Configuration.LoadMainConfig(path);
            File.Delete(path);

            Assert.Equal(expectedFrames, loaded.LIVEFRAMES);
            Assert.Equal(expectedCcm, (int)loaded.CCM);
            if (liveFrames != null)
            {
                // A port without BAUDRATE runs at 460800, and a second port without INDEX is board 2.
                Assert.Equal(new[] { 460800, 460800 }, loaded.SPConfiguration.Select(p => p.BaudRate));
                Assert.Equal(new[] { 0, 1 }, loaded.SPConfiguration.Select(p => p.Index));
            }
        }

        [Fact]
        public void ModeDialogOffersTheModesTheProgramRuns()
        {
            var vm = new WorkModeViewModel(null);

            // The order matters: the list is compared element by element.
            Assert.Equal(new List<WorkMode> { WorkMode.Manual, WorkMode.Auto, WorkMode.Auto2, WorkMode.DataCollect, WorkMode.SolenoidTest },
                vm.ListOfModes.Select(m => m.WorkMode).ToList());
            var names = vm.ListOfModes.Select(m => m.WorkModeName).ToList();
            // Every mode needs a non-empty name, and no two modes may share one.
            Assert.DoesNotContain(names, string.IsNullOrEmpty);
            Assert.Equal(names.Count, names.Distinct().Count());
        }

        [Fact]
        public void GlobalMessageShowsAndHidesItsText()
        {
            var message = new GlobalMessageViewModel();

            message.Show("Check the oil level");
            Assert.True(message.IsVisible);
            Assert.Equal("Check the oil level", message.MessageText);

            message.Hide();
            Assert.False(message.IsVisible);
            // Hide clears the text to empty, not to null.
            Assert.Equal(string.Empty, message.MessageText);
        }

        /// <summary>
        /// The cases fit a band of the tolerance as a percentage of the expected value: 5 % of 2.0
        /// is 0.1, so 2.09 passes and 2.2 fails. A negative tolerance passes 1.91 like a positive
        /// one. With an expected value of 0, only an exact 0 passes.
        /// </summary>
        [Theory]
        [InlineData(2.0, 2.09, 5.0, true)]
        [InlineData(2.0, 2.2, 5.0, false)]
        [InlineData(2.0, 1.91, -5.0, true)]
        [InlineData(0.0, 0.0, 5.0, true)]
        [InlineData(0.0, 0.1, 5.0, false)]
        public void SolenoidTestPassesWithinTolerance(double expected, double current, double tolerance, bool passed)
        {
            var solenoid = new SolenoidViewModel { ExpectedTestValue = expected, CurrentValue = current, Tolerance = tolerance };

            solenoid.CalculateTest();

            Assert.Equal(passed, solenoid.IsTestPassed);
        }

        [Theory]
        [InlineData(150, 100)]
        [InlineData(-5, 0)]
        [InlineData(42.6, 42.6)]
        public void SolenoidPercentIsClampedToZeroToHundred(double set, double stored)
        {
            var solenoid = new SolenoidViewModel { CurrentPercentValue = set };

            Assert.Equal(stored, solenoid.CurrentPercentValue);
        }

        /// <summary>
        /// At 200, 5 % is 10, giving 190–210. At 10, 5 % is 0.5, which is widened to 1, giving
        /// 9–11. At 248, 12.4 gives 235.6–260.4, and the expected 236–250 is that band on whole
        /// numbers, cut at the maximum of 250.
        /// </summary>
        [Theory]
        [InlineData(200, 5, 250, 190, 210)]
        [InlineData(10, 5, 250, 9, 11)]
        [InlineData(0.5, 5, 250, 0, 2)]
        [InlineData(248, 5, 250, 236, 250)]
        public void PressureBandIsToleranceWithUnitMinimumClippedToRange(double optimal, double tolerance, double max, double start, double end)
        {
            var pressure = new PressureViewModel { Tolerance = tolerance, MaxValue = max };

            pressure.SetOptimalRange(optimal);

            Assert.Equal(start, pressure.OptimalValueStart);
            Assert.Equal(end, pressure.OptimalValueEnd);
        }

        [Fact]
        public void RawReadingsScaleToFullRange()
        {
            // A raw 4095 is full scale for both pressure and current, and a raw 0 gives zero
            // current.
            Assert.Equal(250.0, Calculations.CalculatePressure(4095, 250.0), 6);
            Assert.Equal(1.5, Calculations.CalculatePWM(4095, 1.5), 6);
            Assert.Equal(0.0, Calculations.CalculatePWM(0, 1.5), 6);
        }
    }
}

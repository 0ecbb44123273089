/*
 * Saves profiles and results and reads them back, comparing each member rendered as text, and
 * checks that unreadable files give null. It also pins down the step ranges each run mode selects
 * from the loop flags, the step end times and the step-at-time lookup. The remaining tests build a
 * Data folder and check the transmission list built from it, and open the example profile.
 * NewScenario and NewProfile make one fixed scenario and profile for all of these tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using HTControl.Common.Entities;
using HTControl.ViewModels;
using Xunit;

namespace HTControl.Tests
{
    public class EntitiesTests
    {
        private static string TempPath(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        private static Step NewStep(ushort index, float duration, params float[] percents)
        {
            var step = new Step { Index = index, PeriodName = "P" + index, Duration = duration };
            for (ushort i = 0; i < percents.Length; i++)
            {
                // Solenoid percent entries are numbered from 0 in argument order.
                step.SolenoidPercentValues.Add(new SolenoidPercentValue { Index = i, PercentValue = percents[i] });
            }
            return step;
        }

        /// <summary>
        /// Steps 0–5 ending at 1000, 1500, 3800, 4800, 5800, 7800 ms (2.3 s is not exact as a
        /// float). Step 2 shows a message, step 4 ramps the analog outputs, step 1 has outputs
        /// that are disabled. IsLoop on 1 and 3, IsLoop2 on 4.
        /// </summary>
        private static HTCTestScenario NewScenario()
        {
            var scenario = new HTCTestScenario();
            float[] durations = { 1f, 0.5f, 2.3f, 1f, 1f, 2f };
            for (ushort i = 0; i < durations.Length; i++)
            {
                scenario.Steps.Add(NewStep(i, durations[i]));
            }
            // These outputs sit on a step whose AOSettings are left disabled, so the round trip
            // must keep outputs regardless of that switch.
            scenario.Steps[1].AOSettings.AnalogOutputs.AddRange(Enumerable.Range(0, 4).Select(i => new AnalogOutput { IsEnabled = true, Value = 5 }));
            scenario.Steps[2].ShowMessage = true;
            scenario.Steps[2].Message = "Check";
            scenario.Steps[4].AOSettings.IsEnabled = true;
            scenario.Steps[1].IsLoop = scenario.Steps[3].IsLoop = true;
            scenario.Steps[4].IsLoop2 = true;
            return scenario;
        }

        private static GearBoxProfile NewProfile(string name)
        {
            var profile = new GearBoxProfile { Name = name, IsNegative = true, MainTestScenario = NewScenario() };
            // Each member gets a value other than its default, including fractional limits, so a
            // lost or rounded member changes Describe's text.
            profile.Pressures.Add(new Pressure { Index = 0, DisplayName = "Main", MaxValue = 25, Tolerance = 5, CommentString = "bar", PreferredColor = "#FF0000" });
            profile.Pressures.Add(new Pressure { Index = 9, DisplayName = "Clutch", MaxValue = 16.5, Tolerance = 7.5, PreferredColor = "Blue" });
            profile.Solenoids.Add(new Solenoid { Index = 0, DisplayName = "SOL A", MaxPWM = 1.2f, Tolerance = 5, ExpectedTestValue = 0.61, PreferredColor = "Green", Frequency = 1000 });
            profile.Solenoids.Add(new Solenoid { Index = 8, DisplayName = "SOL B", MaxPWM = 2f, Tolerance = 2.5f, ExpectedTestValue = 1.05, IsDC = true, Frequency = 300 });
            profile.MainTestScenario.Steps[3].SolenoidPercentValues.Add(new SolenoidPercentValue { Index = 8, PercentValue = 40 });
            // Any nonzero value here lets the comparison catch the setting being dropped.
            profile.MainTestScenario.Steps[3].PressureHighlightSettings = 0x0201;
            profile.MainTestScenario.Steps[4].AOSettings.Time = 1500;
            profile.MainTestScenario.Steps[4].AOSettings.AnalogOutputs.Add(new AnalogOutput { IsEnabled = true, Value = 2.5 });
            // An output left disabled keeps its value of 7, so a save that skipped disabled
            // outputs would show up.
            profile.MainTestScenario.Steps[4].AOSettings.AnalogOutputs.Add(new AnalogOutput { Value = 7 });
            return profile;
        }

        /// <summary>
        /// Every stored member as text, so a member the file loses shows as a difference.
        /// </summary>
        private static string Describe(GearBoxProfile p)
        {
            var parts = new List<string> { p.Name, p.IsNegative.ToString() };
            // Numbers are formatted with the same culture on both sides, so the text comparison
            // holds whatever the machine's culture.
            parts.AddRange(p.Pressures.Select(x => string.Join(",", x.Index, x.DisplayName, x.MaxValue, x.Tolerance, x.CommentString, x.PreferredColor)));
            parts.AddRange(p.Solenoids.Select(x => string.Join(",", x.Index, x.DisplayName, x.MaxPWM, x.Tolerance, x.ExpectedTestValue, x.IsDC, x.PreferredColor, x.Frequency)));
            parts.AddRange(p.MainTestScenario.Steps.Select(s => string.Join(",", s.Index, s.PeriodName, s.Duration, s.ShowMessage, s.Message, s.IsLoop, s.IsLoop2, s.PressureHighlightSettings,
                string.Join(";", s.SolenoidPercentValues.Select(v => v.Index + "=" + v.PercentValue)),
                s.AOSettings.IsEnabled, s.AOSettings.Time, string.Join(";", s.AOSettings.AnalogOutputs.Select(a => a.IsEnabled + "=" + a.Value)))));
            return string.Join("|", parts);
        }

        private static string Describe(TestResult r)
        {
            Func<IMeasureResult, string> channel = c => c.Index + ":" + string.Join(";", c.Result.Select(d => d.Time + "=" + d.Value));
            // The "o" format keeps ticks and the DateTimeKind offset, so a date loaded with
            // another kind or lower precision no longer matches.
            return string.Join("|", r.Date.ToString("o"), string.Join(",", r.DataResults.Select(channel)), string.Join(",", r.PWMResults.Select(channel)));
        }

        [Fact]
        public void SavedProfileOpensUnchanged()
        {
            string path = TempPath(".prfl");
            GearBoxProfile profile = NewProfile("Box 1");

            profile.Save(path);
            GearBoxProfile loaded = Common.Entities.Configuration.OpenProfile(path);
            File.Delete(path);

            Assert.Equal(Describe(profile), Describe(loaded));
        }

        [Fact]
        public void ResultSavedToZipOpensUnchanged()
        {
            string path = TempPath(".rslz");
            // A Local date, a value with nine decimals and an empty channel (11) test the parts a
            // save most easily loses.
            var result = new TestResult { Date = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local) };
            var pressure = new DataResult(3);
            pressure.Result.Add(new DataPoint { Time = 2, Value = 0.1 });
            pressure.Result.Add(new DataPoint { Time = 4, Value = 12.345678901 });
            result.DataResults.Add(pressure);
            result.DataResults.Add(new DataResult(11));
            var current = new PWMResult(8);
            current.Result.Add(new DataPoint { Time = 10, Value = 0.75 });
            result.PWMResults.Add(current);

            result.SaveToZip(path);
            TestResult loaded = Common.Entities.Configuration.OpenFileResult(path);
            File.Delete(path);

            Assert.Equal(Describe(result), Describe(loaded));
        }

        [Theory]
        [InlineData("broken profile")]
        [InlineData("missing profile")]
        [InlineData("result not a zip")]
        [InlineData("result zip without the entry")]
        public void FileThatCannotBeReadGivesNull(string kind)
        {
            string path = TempPath(".tmp");
            // "missing profile" writes nothing, so the path does not exist; File.Delete below does
            // not throw for a missing file.
            switch (kind)
            {
                case "broken profile":
                    File.WriteAllText(path, "<GearBoxProfile><Name>Box</Name><Pressures>");
                    break;
                case "result not a zip":
                    File.WriteAllText(path, "<TestResult />");
                    break;
                case "result zip without the entry":
                    // A valid zip whose only entry has a different name, so only a missing entry
                    // can make the read fail.
                    using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry("other.xml").Open()))
                        {
                            writer.Write("<TestResult />");
                        }
                    }
                    break;
            }

            object loaded = kind.EndsWith("profile")
                ? (object)Common.Entities.Configuration.OpenProfile(path)
                : Common.Entities.Configuration.OpenFileResult(path);
            File.Delete(path);

            Assert.Null(loaded);
        }

        /// <summary>
        /// Steps 0–5, with loop flags on 1 and 3, IsLoop2 on 4, a message on step 2 and an analog
        /// ramp on step 4. Next gives the single following step and nothing after the last. The
        /// pause ranges end on step 2 and then on step 4. Auto runs up to the last IsLoop step (3)
        /// and auto2 up to the last IsLoop2 step (4); with no flags both are empty.
        /// </summary>
        [Theory]
        [InlineData("next", -1, "0")]
        [InlineData("next", 5, "")]
        [InlineData("to pause", -1, "0,1,2")]
        [InlineData("to pause", 2, "3,4")]
        [InlineData("to pause", 4, "5")]
        [InlineData("previous", 3, "2")]
        [InlineData("previous", 0, "")]
        [InlineData("auto", -1, "0,1,2,3")]
        [InlineData("auto", 1, "2,3")]
        [InlineData("auto", 3, "")]
        [InlineData("auto2", -1, "0,1,2,3,4")]
        [InlineData("auto without loop steps", -1, "")]
        [InlineData("auto2 without loop steps", -1, "")]
        public void StepRangesFollowTheModeRules(string range, int index, string expected)
        {
            HTCTestScenario scenario = NewScenario();
            if (range.EndsWith("without loop steps"))
            {
                // Clearing both flags on every step leaves the auto ranges with no loop step to
                // run to.
                scenario.Steps.ForEach(s => s.IsLoop = s.IsLoop2 = false);
            }

            List<Step> steps;
            switch (range)
            {
                case "next": steps = scenario.NextSteps(index); break;
                case "to pause": steps = scenario.NextSteps(index, true); break;
                case "previous": steps = scenario.PreviousSteps(index); break;
                case "auto":
                case "auto without loop steps": steps = scenario.AutoModeSteps(index); break;
                default: steps = scenario.AutoModeSteps2(index); break;
            }

            Assert.Equal(expected, string.Join(",", steps.Select(s => s.Index)));
        }

        [Fact]
        public void StepTimesAreTheRunningEndsInMilliseconds()
        {
            // Running sums of 1, 0.5, 2.3, 1, 1 and 2 seconds: 2.3 must still end at exactly 3800.
            Assert.Equal(new long[] { 1000, 1500, 3800, 4800, 5800, 7800 }, NewScenario().GetStepTimesArray());
        }

        /// <summary>
        /// A step covers its start time but not its end: 999 is step 0 and 1000 is step 1. Times at
        /// or past 7800, or below 0, give null.
        /// </summary>
        [Theory]
        [InlineData(0, 0)]
        [InlineData(999, 0)]
        [InlineData(1000, 1)]
        [InlineData(3799, 2)]
        [InlineData(3800, 3)]
        [InlineData(7800, -1)]
        [InlineData(-1, -1)]
        public void StepByTimeIsTheStepRunningThen(long ms, int expectedIndex)
        {
            Step step = NewScenario().GetStepByTime(ms);

            Assert.Equal(expectedIndex, step == null ? -1 : step.Index);
        }

        [Fact]
        public void TransmissionListShowsReadableProfilesWithTheirFoldersDocument()
        {
            string root = TempPath("");
            string data = Path.Combine(root, "Data");
            // "Empty" holds only a PDF and no profile, so it must not be listed.
            Directory.CreateDirectory(Path.Combine(data, "Empty"));
            File.WriteAllText(Path.Combine(data, "Empty", "manual.pdf"), "%PDF");
            Directory.CreateDirectory(Path.Combine(data, "Family"));
            File.WriteAllText(Path.Combine(data, "Family", "manual.pdf"), "%PDF");
            // An unreadable profile is left out, not shown as a broken entry.
            File.WriteAllText(Path.Combine(data, "Family", "Bad.prfl"), "not xml");
            NewProfile("Box A").Save(Path.Combine(data, "Family", "A.prfl"));
            NewProfile("Box T").Save(Path.Combine(data, "Top.prfl"));

            string oldDirectory = Environment.CurrentDirectory;
            GearBoxSelectionViewModel list;
            string pdf;
            try
            {
                // The list is read from Data under the current directory, so it is switched to the
                // temp root and restored in finally. The tree is deleted before the asserts, so
                // they check only objects already built.
                Environment.CurrentDirectory = root;
                // The expected PDF path is built while root is current, in the same form the list
                // code sees.
                pdf = Path.Combine(Directory.GetCurrentDirectory(), "Data", "Family", "manual.pdf");
                list = GearBoxSelectionViewModel.ProcessProfileSelectionViewModel(null);
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
                Directory.Delete(root, true);
            }

            // Only the folder with a readable profile and the top-level profile remain, folder
            // first.
            Assert.Equal(2, list.Items.Count);
            var folder = Assert.IsType<TransmissionFolder>(list.Items[0]);
            Assert.Equal("Family", folder.DisplayName);
            var inFolder = Assert.IsType<TransmissionListItem>(Assert.Single(folder.Childs));
            Assert.Equal(new[] { "A.prfl", "Box A", pdf },
                new[] { inFolder.DisplayName, inFolder.ProfileName, inFolder.DocumentPath });
            var top = Assert.IsType<TransmissionListItem>(list.Items[1]);
            // A profile with no PDF next to it gets an empty document path, not null.
            Assert.Equal(new[] { "Top.prfl", "Box T", "" }, new[] { top.DisplayName, top.ProfileName, top.DocumentPath });

            // Selecting an item must make it the list's SelectedTransmission.
            inFolder.IsSelected = true;

            Assert.Same(inFolder, list.SelectedTransmission);
        }

        [Fact]
        public void ExampleProfileOpensWithAnAutoLoop()
        {
            // The example profile is expected to be copied into the test output folder under
            // Data/Example.
            GearBoxProfile example = Common.Entities.Configuration.OpenProfile(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Example", "Example.prfl"));

            Assert.NotNull(example);
            // The example must have at least one IsLoop step, or auto mode would select nothing.
            Assert.NotEmpty(example.MainTestScenario.AutoModeSteps());
        }
    }
}

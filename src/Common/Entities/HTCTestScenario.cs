using System.Collections.Generic;
using System.Linq;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// The steps of a profile and the ranges of them each work mode runs. Every range is a list
    /// of consecutive steps in run order; an empty list means there is nothing to run.
    /// </summary>
    public class HTCTestScenario
    {
        /// <summary>
        /// In Index order, with indexes 0, 1, 2…
        /// </summary>
        public List<Step> Steps { get; set; }

        public HTCTestScenario()
        {
            Steps = new List<Step>();
        }

        /// <summary>
        /// Element i is the end of step i in ms from the scenario start, so the array has one
        /// element per index up to the highest. Example: durations 1, 0.5 and 2 s give 1000, 1500,
        /// 3500.
        /// </summary>
        public long[] GetStepTimesArray()
        {
            if (Steps.Count == 0) return new long[0];

            long[] result = new long[Steps.Max(t => t.Index) + 1];
            long end = 0;
            foreach (var step in Steps)
            {
                end += step.DurationMs;
                result[step.Index] = end;
            }
            return result;
        }

        /// <summary>
        /// The step running at ms from the scenario start: start &lt;= ms &lt; end. Null before
        /// the start and from the end of the last step on.
        /// </summary>
        public Step GetStepByTime(long ms)
        {
            long start = 0;
            foreach (var step in Steps)
            {
                long end = start + step.DurationMs;
                if (ms >= start && ms < end) return step;
                start = end;
            }
            return null;
        }

        /// <summary>
        /// The steps after index (−1: from step 0). Without toPause only the next step; with
        /// toPause up to and including the first step that pauses the run (ShowMessage or enabled
        /// analog outputs), else to the last step.
        /// </summary>
        public List<Step> NextSteps(int index, bool toPause = false)
        {
            var after = Steps.Where(t => t.Index > index);
            if (!toPause) return after.Take(1).ToList();

            List<Step> result = new List<Step>();
            foreach (var step in after)
            {
                result.Add(step);
                if (step.ShowMessage || (step.AOSettings != null && step.AOSettings.IsEnabled)) break;
            }
            return result;
        }

        /// <summary>
        /// The one step before index; empty at the first step.
        /// </summary>
        public List<Step> PreviousSteps(int index)
        {
            return Steps.Where(t => t.Index < index).Reverse().Take(1).ToList();
        }

        /// <summary>
        /// Auto mode: the steps after index up to and including the last step with IsLoop.
        /// </summary>
        public List<Step> AutoModeSteps(int index = -1)
        {
            return StepsUpToLast(index, Steps.LastOrDefault(t => t.IsLoop));
        }

        /// <summary>
        /// Auto2 mode: the steps after index up to and including the last step with IsLoop2.
        /// </summary>
        public List<Step> AutoModeSteps2(int index = -1)
        {
            return StepsUpToLast(index, Steps.LastOrDefault(t => t.IsLoop2));
        }

        private List<Step> StepsUpToLast(int index, Step last)
        {
            if (last == null) return new List<Step>();
            return Steps.Where(t => t.Index > index && t.Index <= last.Index).ToList();
        }
    }
}

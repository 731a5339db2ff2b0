/*
 * Typed progress reporting: StepInfo<T> pairs a step enum with a percent, and SplitStep spreads
 * one step over a number of equal parts. The Set extensions build StepInfo<T> values and pass them
 * to a callback; when one step is split, they map a sub-task's progress into its parent's step.
 */
using System;

namespace Core.ClientService.Model
{
    public class StepInfo<T>
    {
        public T Step { get; set; }
        public double Progress { get; set; }
    }

    /// <summary>
    /// One step cut into Count equal parts.
    /// </summary>
    public record SplitStep<T>(T Step, int Count);

    public static class Prog
    {
        public static SplitStep<CS_MergeTranslateStep> Get_CS_MergeTranslateStep(int count)
        {
            return new SplitStep<CS_MergeTranslateStep>(CS_MergeTranslateStep.Translate, count);
        }
    }

    public static class StepInfoExtensions
    {
        public static void Set<T>(this Action<StepInfo<T>> cb, T step, double progress)
        {
            cb(new StepInfo<T> { Step = step, Progress = progress });
        }

        public static void Set<T, TSub>(this Action<StepInfo<T>> cb, T step, StepInfo<TSub> sub)
        {
            cb.Set(step, sub.Progress);
        }

        public static void Set<T, TSub>(this Action<StepInfo<T>> cb, SplitStep<T> split, int index, StepInfo<TSub> sub)
        {
            // Each part takes 100 / Count of the range: with Count 4, part index 2 at sub-progress
            // 50 gives (200 + 50) / 4 = 62.5. A Count of 0 divides by zero in double arithmetic,
            // giving infinity or NaN rather than an exception.
            cb.Set(split.Step, (index * 100 + sub.Progress) / split.Count);
        }
    }

    public enum CS_MergeTranslateStep
    {
        Upload,
        Translate,
        Merge,
        Unzip
    }

    public enum CS_PreTranslateStep
    {
        Split
    }

    public enum CS_TranslateStep
    {
        Translate,
        Download,
        Finish
    }

    public enum CS_MergeFileStep
    {
        Merge,
        DownloadResult
    }

    public enum CS_PdfConvertStep
    {
        Convert,
        Download,
        Finish
    }
}

/*
 * Checks that tutorial progress survives being saved as text and read back. Unreadable text, or
 * text with another Version, reads as a fresh start. Unknown step names are dropped, and
 * completing a step clears its skip.
 */
using Quavenia.Client;

namespace Quavenia.Tests.Client;

public sealed class C7_TutorialTests
{
    [Fact]
    public void C7_TutorialProgress_IsSavedAndReadBack()
    {
        var progress = new TutorialProgress();
        progress.Complete(TutorialStep.Move);
        // After Move the current step is Mine, so Mine is the step skipped; once Build is done,
        // Craft becomes current.
        progress.SkipCurrent();
        progress.Complete(TutorialStep.Build);
        progress.Hide();

        var read = TutorialProgress.Parse(progress.Serialize());
        Assert.Equal([TutorialStep.Move, TutorialStep.Build], read.Completed.Order());
        Assert.Equal([TutorialStep.Mine], read.Skipped);
        Assert.Equal(TutorialStep.Craft, read.Current);
        Assert.True(read.Hidden);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"Version\":2,\"Completed\":[\"Move\"],\"Skipped\":[],\"Hidden\":true}")]
    public void C7_TutorialProgress_UnreadableOrOtherVersionReadsAsNoProgress(string saved)
    {
        var read = TutorialProgress.Parse(saved);
        // No progress means nothing done, Move as the current step and the tutorial shown.
        Assert.Equal((0, TutorialStep.Move, false), (read.DoneCount, read.Current, read.Hidden));
    }

    [Fact]
    public void C7_TutorialProgress_DropsUnknownStepsAndCompletionOverridesSkip()
    {
        // Swim is no step and is dropped; Move appears in both lists and completion wins, so it is
        // not counted as skipped.
        var read = TutorialProgress.Parse("{\"Version\":1,\"Completed\":[\"Move\",\"Swim\"],\"Skipped\":[\"Move\",\"Mine\"],\"Hidden\":false}");
        Assert.Equal([TutorialStep.Move], read.Completed);
        Assert.Equal([TutorialStep.Mine], read.Skipped);
        // Completing a skipped step returns true and counts it as done.
        Assert.True(read.Complete(TutorialStep.Mine));
        Assert.Equal(2, read.DoneCount);
    }
}

using Valdetec.Desktop.Services;

namespace Valdetec.Tests.Desktop;

/// <summary>Running work: the rows the header's operations button lists.</summary>
public sealed class RunningWorkTests
{
    [Fact]
    public Task A_finished_row_without_a_headline_keeps_the_step_it_was_on() => UiThread.Run(() =>
    {
        var handle = new OperationTracker().Start("Check this backup");
        handle.EnterPhase("Reading the manifest");
        // Completing with a message leaves Phase on the step it was on.
        handle.Complete("Nothing wrong was found.");

        Assert.Equal(OperationState.Completed, handle.State);
        Assert.Equal("Reading the manifest", handle.Phase);
    });
}

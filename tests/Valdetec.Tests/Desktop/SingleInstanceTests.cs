using Valdetec.Desktop;

namespace Valdetec.Tests.Desktop;

public sealed class SingleInstanceTests
{
    /// <summary>A second start on the same data folder is not the first, and its knock brings the first forward.</summary>
    [Fact]
    public void ASecondStartHandsOverToTheFirst()
    {
        // The second start runs on another thread, as another process would.
        var root = Path.Combine(Path.GetTempPath(), "valdetec-instance-" + Guid.NewGuid().ToString("N"));
        using var first = SingleInstance.Acquire(root);
        using var activated = new ManualResetEventSlim();
        first.Listen(activated.Set);

        var secondWasPrimary = Task.Run(() =>
        {
            using var second = SingleInstance.Acquire(root);
            if (!second.IsPrimary)
            {
                second.SignalPrimary();
            }
            return second.IsPrimary;
        }).GetAwaiter().GetResult();

        Assert.True(first.IsPrimary);
        Assert.False(secondWasPrimary);
        Assert.True(activated.Wait(TimeSpan.FromSeconds(10)));
    }
}

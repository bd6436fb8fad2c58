using Valdetec.Desktop.Services;

namespace Valdetec.Tests.Jobs;

/// <summary>The Messengers hub finds its apps by looking every adapter up in the profile registry.</summary>
[Collection("DemoExport")]
public sealed class MessengerHubTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-hub-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public Task Every_messenger_the_session_checks_has_an_experience_profile() => UiThread.Run(async () =>
    {
        var session = await JobSession.OpenAsync(_root);
        var profiles = new AppExperienceProfileRegistry();
        var device = session.Descriptor.Device;

        foreach (var adapter in session.Messengers.Adapters)
        {
            // Each adapter must get back a profile for its own app, not one for another app.
            Assert.Equal(adapter.App, profiles.Select(adapter.App, null, device.ProductVersion, device.ProductType, device.ModelName).App);
        }
    });
}

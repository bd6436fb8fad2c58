using Valdetec.Devices;

namespace Valdetec.Tests.Devices;

public sealed class DeviceLinkReplyTests
{
    [Theory]
    // Read as a property list: the entity is decoded and only the first line is kept.
    [InlineData("Device link error: <?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>ErrorCode</key><integer>105</integer><key>ErrorDescription</key><string>Not enough space &amp; time\nsecond line</string></dict></plist>")]
    // Not a property list that opens: the same two values are read by their patterns.
    [InlineData("Device link error: <plist><dict><key>ErrorCode</key><integer>105</integer><key>ErrorDescription</key><string>Not enough space &amp; time</string></dict>")]
    public void ARefusalIsReadIntoItsCodeAndText(string message)
    {
        Assert.True(DeviceLinkReply.TryParse(message, out long? code, out string? description));
        Assert.Equal((105L, "Not enough space & time"), (code, description));
        Assert.Equal("Your iPhone stopped the backup because the destination drive doesn't have enough free space. Everything already copied is kept — free some space or choose another folder, then back up again.",
            BackupRefusal.Describe(code, description));
    }

    [Fact]
    public void AMessageThatIsNoDeviceLinkReplyYieldsNothing()
    {
        Assert.False(DeviceLinkReply.TryParse("The operation timed out. <key>ErrorCode</key><integer>1</integer>", out long? code, out string? description));
        Assert.Equal((null, null), (code, description));
    }
}

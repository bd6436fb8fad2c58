using Valdetec.Infrastructure.Messaging;

namespace Valdetec.Tests.Messaging;

/// <summary>Facebook Messenger's archives, as its reader decodes them.</summary>
public sealed class FacebookMessengerTests
{
    [Fact]
    public void An_eight_byte_extension_value_is_read_with_its_type_byte()
    {
        // MessagePack's fixext 8: the marker, a type byte, then eight data bytes.
        var value = FacebookMessengerObjectDecoder.Decode([0xd7, 0x05, 1, 2, 3, 4, 5, 6, 7, 8]);

        Assert.Equal(5, value.ExtensionCode);
    }
}

using System.Text;
using Valdetec.Core.Crypto;
using Valdetec.Core.Keybag;

namespace Valdetec.Tests.Core;

/// <summary>
/// An encrypted backup's keybag, made outside .NET (PBKDF2-SHA256 then PBKDF2-SHA1 over
/// "sample-pass", class keys under RFC 3394), and a file key wrapped with its class 4 key.
/// </summary>
public sealed class KeybagTests
{
    internal const string KeybagBase64 =
        "VkVSUwAAAAQAAAAEVFlQRQAAAAQAAAABVVVJRAAAABD5OAuO2yJKaySKHpJOj9CuSE1DSwAAACguGpSSozBfGIy2EJAPnjR/rohtxlB3lex0XEw/yy6yxz4Uk0yGfuBXV1JBUAAAAAQAAAABU0FMVAAAABRS8iZlpgwS0okYXZUO6IE2CRZva0lURVIAAAAEAAAACkRQV1QAAAAEAAAAAURQSUMAAAAEAAAAZERQU0wAAAAUET0XjWwP05Af8jmhoJXyD5OVZQxVVUlEAAAAEJTMdBHXF/FFebKqEA+7s09DTEFTAAAABAAAAAFXUkFQAAAABAAAAAJLVFlQAAAABAAAAABXUEtZAAAAKOHHwHVWorVqgGnon9LKd+87tTb6YumYyqyxPSP00xbrzyTdpsSwGbRVVUlEAAAAEBQqcmaMR+Ij0W7djEe0avxDTEFTAAAABAAAAAJXUkFQAAAABAAAAAJLVFlQAAAABAAAAABXUEtZAAAAKPb/WnJV2TuvS61+k2s4dX90/wAQbCVuYLa3enJwns17EkGq8Nnv+tlVVUlEAAAAEIPznqetvQ105t7H89+uzI9DTEFTAAAABAAAAANXUkFQAAAABAAAAAJLVFlQAAAABAAAAABXUEtZAAAAKGP/b7yiSTw7zhDrI35GkCmpkrkrqjt1k9WyKlCvgf1KKCutVnDW8K1VVUlEAAAAEJ1gJqJA9FiaXXkfHdl8/vpDTEFTAAAABAAAAARXUkFQAAAABAAAAAJLVFlQAAAABAAAAABXUEtZAAAAKKOoVbRiMPuUCRlkZ3eak0dfZgNByS2+gyKwoPThlJGG2SMKYwmZQKw=";

    internal const string ItemKeyBlobBase64 = "BAAAALux8Ghf9ZHm+wNW19EAw5wxw8laVN1ZeBCKB6F7y2fdnmOm09Kfi0k=";

    private const string FileKeyHex = "777a7b4f15241abf57bd437ad4b129840534f3f3875c25b08bea06c2874cfaa4";

    private static Keybag Bag(byte[]? tlv = null) => Keybag.Parse(tlv ?? Convert.FromBase64String(KeybagBase64));

    private static UnlockedKeybag Open(Keybag bag, string password) =>
        Assert.IsType<UnlockResult.Success>(KeybagUnlocker.Unlock(bag, Encoding.UTF8.GetBytes(password))).Keys;

    private static byte[] FileKey(UnlockedKeybag keys, byte[] blob, out ItemKeyFailure failure, out uint classId)
    {
        var key = new byte[blob.Length - 12];
        return keys.TryUnwrapItemKey(blob, key, out classId, out failure) ? key : [];
    }

    [Fact]
    public void ThePasswordOpensTheKeybagAndItsClassKeyOpensAFileKey()
    {
        using var keys = Open(Bag(), "sample-pass");

        var key = FileKey(keys, Convert.FromBase64String(ItemKeyBlobBase64), out var failure, out var classId);

        Assert.Equal(ItemKeyFailure.None, failure);
        Assert.Equal(4u, classId);
        Assert.Equal(FileKeyHex, Convert.ToHexStringLower(key));
    }

    [Fact]
    public void AWrongPasswordOpensNothing()
    {
        Assert.IsType<UnlockResult.WrongPassword>(KeybagUnlocker.Unlock(Bag(), "sample-pas"u8));
    }

    [Fact]
    public void AFileKeyThatWasAlteredOrBelongsToAMissingClassIsRefused()
    {
        using var keys = Open(Bag(), "sample-pass");
        var altered = Convert.FromBase64String(ItemKeyBlobBase64);
        altered[^1] ^= 1;
        var otherClass = Convert.FromBase64String(ItemKeyBlobBase64);
        otherClass[0] = 9;

        Assert.Empty(FileKey(keys, altered, out var integrity, out _));
        Assert.Equal(ItemKeyFailure.IntegrityCheckFailed, integrity);
        Assert.Empty(FileKey(keys, otherClass, out var unavailable, out var classId));
        Assert.Equal(ItemKeyFailure.ClassUnavailable, unavailable);
        Assert.Equal(9u, classId);
    }

    [Fact]
    public void AfterAPasswordChangeOnlyTheNewPasswordOpensTheSameKeys()
    {
        var current = new byte[KeybagUnlocker.PasscodeKeyLength];
        var next = new byte[KeybagUnlocker.PasscodeKeyLength];
        var result = KeybagRekey.Rekey(Convert.FromBase64String(KeybagBase64), "sample-pass"u8, "new secret"u8, current, next);

        var rekeyed = Bag(Assert.IsType<KeybagRekeyResult.Success>(result).Keybag);
        Assert.IsType<UnlockResult.WrongPassword>(KeybagUnlocker.Unlock(rekeyed, "sample-pass"u8));
        using var keys = Open(rekeyed, "new secret");
        var key = FileKey(keys, Convert.FromBase64String(ItemKeyBlobBase64), out var failure, out _);
        Assert.Equal(ItemKeyFailure.None, failure);
        Assert.Equal(FileKeyHex, Convert.ToHexStringLower(key));
    }
}

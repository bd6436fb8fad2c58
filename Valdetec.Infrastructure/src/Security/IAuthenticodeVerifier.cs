/*
 * Contract for checking the Authenticode signature of an open file.
 */
namespace Valdetec.Infrastructure.Security;

public interface IAuthenticodeVerifier
{
    AuthenticodeVerdict Verify(Microsoft.Win32.SafeHandles.SafeFileHandle file, string path);
}

namespace Valdetec.Desktop.Services;

/// <summary>
/// Signs in to icloud.com in a browser the user controls, and hands back its cookies.
/// </summary>
public interface IICloudSignIn
{
    /// <summary>The sign-in, or null when the user closed the browser without finishing it.</summary>
    /// <param name="staySignedIn">Whether the browser is asked to keep the sign-in for next time.</param>
    Task<ICloudSignInResult?> SignInAsync(bool staySignedIn, CancellationToken cancellationToken);

    /// <summary>Clears the browser's own copy of the sign-in.</summary>
    Task ForgetAsync();
}

/*
 * Turns a device's refusal of a backup-password change into a result. Parse takes the code and
 * words from a device-link reply through DeviceLinkReply.TryParse. Classify sorts them by words
 * found in the description, tested in a fixed order, and attaches the sentence that Describe
 * builds.
 */
namespace Valdetec.Devices;

using System.Globalization;
using Valdetec.Core.Devices;

internal static class BackupPasswordReply
{
    internal static (long? Code, string? Description) Parse(string message)
    {
        // A message that is not a device-link reply, or holds neither key, gives (null, null).
        return DeviceLinkReply.TryParse(message, out long? code, out string? description) ? (code, description) : (null, null);
    }

    internal static BackupPasswordChangeResult Classify(BackupPasswordChangeKind kind, long? code, string? description, bool passcodePrompted)
    {
        string says = description ?? string.Empty;

        bool Says(string word) => says.Contains(word, StringComparison.OrdinalIgnoreCase);

        // "Password" counts only without "passcode", so a passcode complaint is never read as a
        // wrong password.
        bool passwordRefused = Says("password") && !Says("passcode");
        bool verification = Says("incorrect") || Says("wrong") || Says("invalid") || Says("mismatch")
            || Says("not match") || Says("didn't match") || Says("did not match") || Says("bad ");

        // This test runs before the passcode one; "Incorrect password" on a non-Disable change
        // gives PasswordIncorrect, and Disable never does.
        if (kind != BackupPasswordChangeKind.Disable && passwordRefused && verification)
        {
            return new BackupPasswordChangeResult(BackupPasswordChangeOutcome.PasswordIncorrect, Describe(code, description), code, passcodePrompted);
        }

        if (Says("passcode") || Says("cancel") || Says("authenticat") || Says("denied"))
        {
            return new BackupPasswordChangeResult(BackupPasswordChangeOutcome.NotAuthorised, Describe(code, description), code, passcodePrompted);
        }

        // A Disable refusal whose words match nothing above still counts as NotAuthorised once a
        // passcode was asked for.
        if (kind == BackupPasswordChangeKind.Disable && passcodePrompted)
        {
            return new BackupPasswordChangeResult(BackupPasswordChangeOutcome.NotAuthorised, Describe(code, description), code, passcodePrompted);
        }

        return new BackupPasswordChangeResult(BackupPasswordChangeOutcome.Rejected, Describe(code, description), code, passcodePrompted);
    }

    internal static string Describe(long? code, string? description)
    {
        // Code 208 gives " (error 208)"; a null code adds nothing.
        string number = code is long value ? string.Create(CultureInfo.InvariantCulture, $" (error {value})") : string.Empty;
        return description is { Length: > 0 }
            ? $"The iPhone refused the change and said: “{description}”{number}."
            : $"The iPhone refused the change without saying why{number}.";
    }
}

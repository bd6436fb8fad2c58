// Stand-in for the System.Security.Cryptography.ProtectedData package, which no registry serves
// here. It keeps the two calls Valdetec makes (Protect, Unprotect) and does their work through
// Windows' own Data Protection API (crypt32); like the package, it refuses on other systems.
// Compiled into Valdetec.Desktop (see its csproj); the README names it.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

internal static class ProtectedData
{
    private const int UiForbidden = 0x1;
    private const int LocalMachine = 0x4;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Run(userData, optionalEntropy, scope, protect: true);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Run(encryptedData, optionalEntropy, scope, protect: false);

    private static byte[] Run(byte[] data, byte[]? entropy, DataProtectionScope scope, bool protect)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows Data Protection is available on Windows only.");

        var flags = UiForbidden | (scope == DataProtectionScope.LocalMachine ? LocalMachine : 0);
        var inBlob = Blob(data);
        var saltBlob = entropy is null ? default : Blob(entropy);
        var outBlob = default(DataBlob);
        try
        {
            var done = protect
                ? CryptProtectData(ref inBlob, null, ref saltBlob, IntPtr.Zero, IntPtr.Zero, flags, out outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref saltBlob, IntPtr.Zero, IntPtr.Zero, flags, out outBlob);
            if (!done)
                throw new CryptographicException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
            var result = new byte[outBlob.Size];
            Marshal.Copy(outBlob.Data, result, 0, outBlob.Size);
            return result;
        }
        finally
        {
            Free(inBlob);
            Free(saltBlob);
            if (outBlob.Data != IntPtr.Zero)
            {
                if (!protect)
                    Marshal.Copy(new byte[outBlob.Size], 0, outBlob.Data, outBlob.Size);
                LocalFree(outBlob.Data);
            }
        }
    }

    private static DataBlob Blob(byte[] bytes)
    {
        var blob = new DataBlob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
        Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
        return blob;
    }

    private static void Free(DataBlob blob)
    {
        if (blob.Data == IntPtr.Zero)
            return;
        Marshal.Copy(new byte[blob.Size], 0, blob.Data, blob.Size);
        Marshal.FreeHGlobal(blob.Data);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}

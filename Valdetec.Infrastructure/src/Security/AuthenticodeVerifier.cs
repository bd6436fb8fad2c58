using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace Valdetec.Infrastructure.Security;

/// <summary>What Windows says about a file's Authenticode signature.</summary>
/// <param name="IsTrusted">The file is signed and the signature verifies against a certificate chain Windows trusts.</param>
/// <param name="SignerCommonName">The signing certificate's common name, or <c>null</c> when it is not trusted.</param>
/// <param name="SignerOrganization">The signing certificate's organization, or <c>null</c> when it is not trusted.</param>
/// <param name="Detail">Why this verdict was reached, in a sentence the user can read.</param>
public sealed record AuthenticodeVerdict(bool IsTrusted, string? SignerCommonName, string? SignerOrganization, string Detail)
{
    /// <summary>The publisher name the toolkit recognises for Apple's own software.</summary>
    public const string Apple = "Apple Inc.";

    /// <summary>Whether the file was signed by a publisher with this common name <b>and</b> organization.</summary>
    public bool IsSignedBy(string publisher) =>
        IsTrusted
        && string.Equals(SignerCommonName, publisher, StringComparison.Ordinal)
        && string.Equals(SignerOrganization, publisher, StringComparison.Ordinal);
}

/// <summary>
/// Asks Windows for the Authenticode verdict on a file.
/// </summary>
/// <remarks>
/// <para>
/// <c>WinVerifyTrust</c> with the <see href="https://learn.microsoft.com/windows/win32/seccrypto/generic-verify">generic-verify
/// action</see> is the same check Explorer performs when it draws the shield on an installer: it validates the
/// signature, the certificate chain back to a trusted root, the timestamp, and revocation.
/// </para>
/// <para>
/// The file-info struct is referred to by pointer while Windows works with it, so it is allocated in the native
/// heap, which stays put for its whole life. The state the verify call returns is released with a second call,
/// always in a <c>finally</c> block.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class AuthenticodeVerifier : IAuthenticodeVerifier
{
    /// <summary><c>WINTRUST_ACTION_GENERIC_VERIFY_V2</c>.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// Flag values written into WinTrustData. Each must equal the native WTD_ constant of the same
    /// meaning.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdRevokeWholeChain = 1;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdRevocationCheckChain = 0x80;
    private const uint WtdCacheOnlyUrlRetrieval = 0x1000;

    /// <summary>
    /// These are the HRESULTs that Describe gives their own sentence. They are held as uint because
    /// they exceed int.MaxValue, which is why Describe casts the result before matching.
    /// </summary>
    private const uint CryptENoRevocationCheck = 0x80092012;
    private const uint CryptERevocationOffline = 0x80092013;
    private const uint CryptESecuritySettings = 0x80092026;
    private const uint TrustEBadDigest = 0x80096010;
    private const uint TrustESubjectNotTrusted = 0x800B0004;
    private const uint TrustENoSignature = 0x800B0100;
    private const uint CertEExpired = 0x800B0101;
    private const uint CertEUntrustedRoot = 0x800B0109;
    private const uint CertERevoked = 0x800B010C;
    private const uint TrustEExplicitDistrust = 0x800B0111;

    /// <summary>
    /// The X.500 attribute OIDs for commonName and organizationName, compared against each
    /// single-valued RDN's type.
    /// </summary>
    private const string CommonNameOid = "2.5.4.3";
    private const string OrganizationOid = "2.5.4.10";

    /// <summary>
    /// Set only by the constructor. It decides both the revocation mode and the provider flags for
    /// every call.
    /// </summary>
    private bool _checkRevocation;

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref WinTrustData data);

    [DllImport("wintrust.dll", EntryPoint = "WTHelperProvDataFromStateData", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", EntryPoint = "WTHelperGetProvSignerFromChain", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(nint providerData, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    [DllImport("wintrust.dll", EntryPoint = "WTHelperGetProvCertFromChain", ExactSpelling = true)]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint certificateIndex);

    /// <param name="checkRevocation">
    /// Ask Windows to check whether the signing certificate has been revoked.
    /// </param>
    /// <remarks>
    /// Revocation checking goes online to the certificate's OCSP or CRL responder, so it can be slow or fail
    /// behind a proxy. Without it, the signature, chain, and timestamp checks still run, which is what
    /// identifies the publisher, and only cached revocation data is consulted.
    /// </remarks>
    public AuthenticodeVerifier(bool checkRevocation = true) => _checkRevocation = checkRevocation;

    /// <summary>Reads the verdict for <paramref name="file"/>, which is open for read.</summary>
    /// <param name="file">The file being identified. It is borrowed, not owned - it stays open.</param>
    /// <param name="path">The same file's path, which <c>WinVerifyTrust</c> reopens by name.</param>
    /// <remarks>
    /// Windows identifies the file by path, not by handle, so there is a gap between the caller's identification
    /// pass and this call in which the file could be replaced and the verdict would describe the replacement. The
    /// window is kept small by keeping <paramref name="file"/> open: deleting an open file is refused on Windows, so
    /// the file Windows opens here is the identified one. Overwriting it in place, and creating files in the
    /// directory in the meantime, remain possible.
    /// </remarks>
    public AuthenticodeVerdict Verify(SafeFileHandle file, string path)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Both buffers live in the native heap because WinVerifyTrust holds pointers to them until
        // the close call. The outer finally frees them only after that call has run.
        var pathPointer = Marshal.StringToHGlobalUni(path);
        var infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        var pinned = false;
        try
        {
            // Keeps the handle from being closed while Windows holds its raw value. pinned records
            // whether the add-ref happened, so the finally releases it only then.
            file.DangerousAddRef(ref pinned);

            // fDeleteOld is false because the block is freshly allocated and holds no earlier
            // structure whose fields could be freed.
            Marshal.StructureToPtr(
                new WinTrustFileInfo
                {
                    Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                    FilePath = pathPointer,
                    File = file.DangerousGetHandle(),
                },
                infoPointer,
                fDeleteOld: false);

            // With revocation off, cache-only URL retrieval stops the chain build from fetching
            // anything over the network.
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = WtdUiNone,
                RevocationChecks = _checkRevocation ? WtdRevokeWholeChain : WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                FileInfo = infoPointer,
                StateAction = WtdStateActionVerify,
                ProviderFlags = _checkRevocation ? WtdRevocationCheckChain : WtdCacheOnlyUrlRetrieval,
            };

            var action = GenericVerifyV2;
            // A window of -1 means there is no interactive user, and with WtdUiNone no dialog is
            // shown.
            var result = WinVerifyTrust((nint)(-1), ref action, ref data);
            try
            {
                // Signer names are read only on success. A failed result is reported through
                // Describe alone, with both names null.
                var (commonName, organization) = result == 0 ? Signer(data.StateData) : (null, null);
                return result == 0
                    ? new AuthenticodeVerdict(
                        true,
                        commonName,
                        organization,
                        $"Signed by {commonName ?? "an unnamed publisher"}.")
                    : new AuthenticodeVerdict(false, null, null, Describe(result));
            }
            finally
            {
                // The close call must run whatever the verdict, because the verify call can leave
                // state data allocated. It reuses the same data so StateData still names what to
                // release.
                data.StateAction = WtdStateActionClose;
                WinVerifyTrust((nint)(-1), ref action, ref data);
            }
        }
        finally
        {
            if (pinned)
            {
                file.DangerousRelease();
            }

            Marshal.FreeHGlobal(infoPointer);
            Marshal.FreeHGlobal(pathPointer);
        }
    }

    /// <summary>The signing certificate's subject, split into the two names Windows shows.</summary>
    /// <remarks>
    /// The common name is what the publisher is called and the organization is the legal entity behind it. A
    /// certificate with only one of the two is accepted: both names are read, and a missing name is returned as
    /// <c>null</c>.
    /// </remarks>
    private static (string? CommonName, string? Organization) Signer(nint stateData)
    {
        var provider = WTHelperProvDataFromStateData(stateData);
        // Index 0 is the primary signer and, within its chain, certificate 0 is the signing
        // certificate itself. A zero at any step yields no names.
        var signer = provider == nint.Zero ? nint.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        var provenCertificate = signer == nint.Zero ? nint.Zero : WTHelperGetProvCertFromChain(signer, 0);

        if (provenCertificate == nint.Zero)
        {
            return (null, null);
        }

        // CRYPT_PROVIDER_CERT begins with its size, then the CERT_CONTEXT pointer.
        var contextPointer = Marshal.ReadIntPtr(provenCertificate, nint.Size);
        if (contextPointer == nint.Zero)
        {
            return (null, null);
        }

        // Disposed in the finally, which runs before Verify closes the trust state this context
        // pointer came from.
        var certificate = new X509Certificate2(contextPointer);
        try
        {
            string? commonName = null;
            string? organization = null;

            foreach (var name in certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
            {
                // A multi-valued RDN is skipped whole, so a common name or organization inside one
                // is never read.
                if (name.HasMultipleElements)
                {
                    continue;
                }

                var type = name.GetSingleElementType().Value;
                if (type == CommonNameOid)
                {
                    // ??= keeps only the first common name met in this enumeration order, and
                    // likewise the first organization.
                    commonName ??= name.GetSingleElementValue();
                }
                else if (type == OrganizationOid)
                {
                    organization ??= name.GetSingleElementValue();
                }
            }

            return (commonName, organization);
        }
        finally
        {
            certificate.Dispose();
        }
    }

    /// <summary>A trust provider's verdict, in words a person can act on.</summary>
    /// <remarks>The code is an <c>HRESULT</c>; one without its own sentence is shown in hex.</remarks>
    private static string Describe(int result)
    {
        // An unlisted code is printed as the int's eight-digit two's-complement hex. For example,
        // a result of -1 prints as 0xFFFFFFFF.
        return (uint)result switch
        {
            CryptENoRevocationCheck or CryptERevocationOffline => "Windows could not check whether the signing certificate was revoked.",
            TrustENoSignature => "The file is not signed.",
            CryptESecuritySettings => "Windows security settings block checking this signature.",
            TrustEExplicitDistrust => "The publisher is explicitly distrusted on this PC.",
            TrustEBadDigest => "The file was changed after it was signed.",
            CertEExpired => "The signing certificate has expired.",
            CertERevoked => "The signing certificate has been revoked.",
            TrustESubjectNotTrusted => "Windows does not trust this publisher.",
            CertEUntrustedRoot => "The signature chains to a root certificate Windows does not trust.",
            _ => string.Create(CultureInfo.InvariantCulture, $"Windows rejected the signature (0x{result:X8})."),
        };
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA field for field. The default sequential layout makes field
    /// order and width matter, and Size tells Windows which layout it received.
    /// </summary>
    private struct WinTrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_FILE_INFO. Its layout rules are the same as WinTrustData's.
    /// </summary>
    private struct WinTrustFileInfo
    {
        public uint Size;
        public nint FilePath;
        public nint File;
        public nint KnownSubject;
    }
}

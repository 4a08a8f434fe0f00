/*
 * Checks Authenticode signatures on Windows by pairing the signer certificate embedded in a file
 * with a WinVerifyTrust call made through P/Invoke. TryVerify reads the certificate first to get
 * its subject name, then asks WinTrust to validate the file, and turns every outcome into a bool
 * plus a readable detail string. RequireSigned and RequireSignedForUpdate wrap that result in
 * information or error logging. WinVerifyTrustFile builds the two sequential structures the native
 * call expects, and the file-info structure sits in unmanaged memory only for the duration of the
 * call.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace WelriDor.Services.Security;

/// <summary>
/// Vérification Authenticode (WinTrust) pour valider les binaires téléchargés / installés.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AuthenticodeVerifier
{
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern uint WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    /// <summary>
    /// Returns true only when WinVerifyTrust returns 0. In either signed outcome, detail carries
    /// the signer subject; when extraction or the call throws, it carries the exception type and
    /// message, so callers can log it without handling exceptions.
    /// </summary>
    public static bool TryVerify(string filePath, out string detail)
    {
        detail = string.Empty;
        // A null, blank or missing path returns early, before any certificate or native work.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            detail = "fichier absent";
            return false;
        }

        try
        {
            // Certificate extraction runs first, so an unsigned or unreadable file throws here and
            // lands in the catch without ever reaching WinVerifyTrust.
            using var cert = X509Certificate.CreateFromSignedFile(filePath);
            using var cert2 = new X509Certificate2(cert);
            var result = WinVerifyTrustFile(filePath);
            if (result == 0)
            {
                detail = $"OK subject={cert2.GetNameInfo(X509NameType.SimpleName, false)}";
                return true;
            }

            // A nonzero status is formatted as eight uppercase hex digits, so a status of 1 shows
            // as 0x00000001.
            detail = $"WinVerifyTrust=0x{result:X8} subject={cert2.GetNameInfo(X509NameType.SimpleName, false)}";
            return false;
        }
        catch (Exception ex)
        {
            detail = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Un échec est journalisé et bloque l'installation.
    /// </summary>
    public static bool RequireSigned(string filePath, ILogger? logger, string context)
    {
        // Success is logged at information level and failure at error level; with a null logger,
        // both paths still return the verification result.
        var ok = TryVerify(filePath, out var detail);
        if (ok)
        {
            logger?.LogInformation("{Context} : Authenticode {Detail}", context, detail);
            return true;
        }

        logger?.LogError("{Context} : Authenticode KO ({Detail}) — installation refusée", context, detail);
        return false;
    }

    /// <summary>Vérification Authenticode de l'installeur de mise à jour.</summary>
    public static bool RequireSignedForUpdate(string filePath, ILogger? logger) =>
        RequireSigned(filePath, logger, "Installeur update");

    /// <summary>
    /// Returns the raw WinVerifyTrust status, where 0 means the file is trusted.
    /// </summary>
    private static uint WinVerifyTrustFile(string filePath)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        // The pFile member must point to unmanaged memory, so the structure is copied into an
        // HGlobal block sized from its marshaled layout; the finally frees the block even if the
        // call throws.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE (évite timeout réseau)
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = fileInfoPtr,
                dwStateAction = 0, // WTD_STATEACTION_IGNORE
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = 0x80, // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                dwUIContext = 0,
            };

            // Action identifier that selects the verification policy WinTrust applies.
            var action = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// Field order and types mirror the native structure, and cbStruct reports its size; reordering
    /// fields would change the layout WinVerifyTrust reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    /// <summary>
    /// The Unicode charset makes the path string marshal as UTF-16 inside the unmanaged copy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SylaNo.Core;

/// <summary>
/// Проверка своей подписи: не ФАЙЛА (файл каждый раз разный — хэшем его шаблона к
/// программе не привяжешься), а ПОДПИСАВШЕГО ФАЙЛ сертификата, которому мы сами доверяем.
/// WinVerifyTrust — и цепочка, и срок, без проверки отзыва (WTD_CACHE_ONLY_URL_RETRIEVAL: сеть
/// нам не интересна, проверка одного файла занимает считанные миллисекунды).
/// </summary>
internal static class Authenticode
{
    const uint WTD_UI_NONE = 2;
    const uint WTD_REVOKE_NONE = 0,
               WTD_CHOICE_FILE = 1,
               WTD_STATEACTION_VERIFY = 1,
               WTD_STATEACTION_CLOSE = 2,
               WTD_REVOCATION_CHECK_NONE = 0x00000010,
               WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

    /// <summary>
    /// Policy provider for Authenticode file checks; the same GUID is passed to both the verify and
    /// the close call.
    /// </summary>
    static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // корень не в хранилище — это про подпись, это нам не помеха; всё прочее — помеха
    public const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
    /// <summary>
    /// Chain does not reach a root in the local store; IsOurs treats this like an untrusted root,
    /// because trust here comes from the pinned root, not the store.
    /// </summary>
    public const int CERT_E_CHAINING = unchecked((int)0x800b010a);

    /// <summary>
    /// Returns the raw WinVerifyTrust HRESULT: 0 means the signature verified, anything else is a
    /// failure code. Both buffers are CoTaskMem and are freed in finally even if marshalling
    /// throws.
    /// </summary>
    public static int Verify(string path)
    {
        var pFile = Marshal.StringToCoTaskMemUni(path);
        IntPtr pData = IntPtr.Zero;
        try
        {
            // hFile and pgKnownSubject stay zero, so wintrust opens the file by path itself.
            var fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = pFile };
            pData = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fi, pData, false);
            var td = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE, fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE, pFile = pData,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            int rc = WinVerifyTrust(IntPtr.Zero, ref action, ref td);
            // The close call reuses the same structure, so hWVTStateData filled in by the verify
            // call is handed back and released.
            td.dwStateAction = WTD_STATEACTION_CLOSE;       // без закрытия: утечка state-data
            WinVerifyTrust(IntPtr.Zero, ref action, ref td);
            // The result of the close call is ignored; only the verify result matters.
            return rc;
        }
        finally
        {
            if (pData != IntPtr.Zero) Marshal.FreeCoTaskMem(pData);
            Marshal.FreeCoTaskMem(pFile);
        }
    }

    /// <summary>Отпечаток подписавшего — для диагностики (не тыкать же нос в WinVerifyTrust-цифры).</summary>
    public static string SignerThumbprint(string path)
    {
        // Null covers both an unsigned file and an unreadable one; the caller cannot tell them
        // apart.
        try { using var c = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); return c.Thumbprint; }
        catch { return null; }
    }

    /// <summary>Сертификат подписавшего — чтобы отличать «не подписан» от «подписан чужим», и говорить по-человечески.</summary>
    public static X509Certificate2 SignerCert(string path)
    {
        // The caller owns and disposes the returned certificate; null means no embedded signer
        // could be read.
        try { return new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); } catch { return null; }
    }

    /// <summary>Наш ли подписавший файл. <paramref name="why"/> — говорит по-человечески, ПОЧЕМУ.</summary>
    public static bool IsOurs(string path, X509Certificate2 pinnedRoot, out string why)
    {
        // Order matters: WinVerifyTrust decides file integrity, the signer certificate tells
        // unsigned apart from signed by someone else, and only then is the pin checked.
        int rc;
        try { rc = Verify(path); }
        catch (Exception e) { why = "WinVerifyTrust: " + e.Message; return false; }
        using var leaf = SignerCert(path);
        if (leaf == null) { why = $"файл не подписан (WinVerifyTrust 0x{rc:X8})"; return false; }
        // Only root-trust codes are tolerated, because the pin replaces store trust; a hash
        // mismatch or expiry still fails here.
        if (rc != 0 && rc != CERT_E_UNTRUSTEDROOT && rc != CERT_E_CHAINING)
        { why = $"подпись повреждена или недействительна (WinVerifyTrust 0x{rc:X8})"; return false; }

        // LeafIsOurs fills why; the integrity note is appended only on success.
        if (!CodeSignPin.LeafIsOurs(leaf, pinnedRoot, out why)) return false;
        why += $", файл цел (WinVerifyTrust 0x{rc:X8})";
        return true;
    }

    [StructLayout(LayoutKind.Sequential)] struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath, hFile, pgKnownSubject;
    }
    /// <summary>
    /// Field order and widths follow the Win32 WINTRUST_DATA layout; cbStruct is taken from this
    /// declaration, so reordering fields breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);
}

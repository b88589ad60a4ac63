using Shared.Logging;
using System.Runtime.InteropServices;
using static quamebex.Config.GTServiceConfig;

namespace gardenor_control_service.VerifySignature;
#pragma warning disable SYSLIB1054 // Von 'DllImport' zu 'LibraryImportAttribute' konvertieren, um die Source-Generierung für reguläre P/Invoke-Methodenkompilierung zur Kompilierzeit zu ermöglichen

#region Interface Types

/// <summary>
/// Field order mirrors the native signer info struct; C# structs default to sequential layout, so
/// reordering fields breaks marshalling.
/// </summary>
internal struct CMSG_SIGNER_INFO
{
    public uint dwVersion;
    public CRYPTOAPI_BLOB Issuer;
    public CRYPTOAPI_BLOB SerialNumber;
}

/// <summary>
/// Field order must match the native certificate info layout for the same reason; do not insert or
/// reorder fields.
/// </summary>
internal struct CERT_INFO
{
    public uint dwVersion;
    public CRYPTOAPI_BLOB SerialNumber;
    public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
    public CRYPTOAPI_BLOB Issuer;
}

/// <summary>
/// CRYPT_ALGORITHM_IDENTIFIER struct
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CRYPT_ALGORITHM_IDENTIFIER
{
    /// <summary>
    /// Pointer to a null-terminated ANSI object identifier string, not a managed string.
    /// </summary>
    public IntPtr pszObjId;
    public CRYPTOAPI_BLOB Parameters;
}

/// <summary>
/// CRYPTOAPI_BLOB struct
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CRYPTOAPI_BLOB
{
    /// <summary>
    /// Byte count of the buffer at pbData; zero means the blob is empty and pbData should not be
    /// read.
    /// </summary>
    public uint cbData;
    /// <summary>
    /// Unmanaged memory; its lifetime is owned by whoever filled the blob.
    /// </summary>
    public IntPtr pbData;
}

/// <summary>
/// The WinVerifyTrust request for one file: no UI, no revocation check, no state kept. Field order
/// and types mirror the native structure.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WINTRUST_DATA
{
    public uint cbStruct;
    public IntPtr pPolicyCallbackData;
    public IntPtr pSIPClientData;
    public UiChoice dwUIChoice;
    public RevocationCheckFlags fdwRevocationChecks;
    public UnionChoice dwUnionChoice;
    /// <summary>
    /// The file info, copied to unmanaged memory that lives as long as the process.
    /// </summary>
    public IntPtr pFile;
    public StateAction dwStateAction;
    public IntPtr hWVTStateData;
    public IntPtr pwszURLReference;
    public TrustProviderFlags dwProvFlags;
    public UIContext dwUIContext;
    public IntPtr pSignatureSettings;

    public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
    {
        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
        pPolicyCallbackData = IntPtr.Zero;
        pSIPClientData = IntPtr.Zero;
        dwUIChoice = UiChoice.NoUI;
        fdwRevocationChecks = RevocationCheckFlags.None;
        dwUnionChoice = UnionChoice.File;
        pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
        Marshal.StructureToPtr(fileInfo, pFile, false);
        dwStateAction = StateAction.Ignore;
        hWVTStateData = IntPtr.Zero;
        pwszURLReference = IntPtr.Zero;
        dwProvFlags = TrustProviderFlags.Safer;
        dwUIContext = UIContext.Execute;
        pSignatureSettings = IntPtr.Zero;
    }
}

/// <summary>
/// Records which allocator produced unmanaged memory, so it is freed with the matching call.
/// </summary>
internal enum AllocMethod
{
    HGlobal,
    CoTaskMem
}

/// <summary>
/// <para> RevocationCheckFlags enum </para>
/// </summary>
internal enum RevocationCheckFlags
{
    /// <summary>None</summary>
    None = 0,

    /// <summary>WholeChain</summary>
    WholeChain = 1,
}

/// <summary>
/// Values are passed to WinVerifyTrust as the state action and must keep these exact numbers.
/// </summary>
internal enum StateAction
{
    Ignore = 0,
    Verify = 1,
    /// <summary>
    /// After a Verify call, a Close call is needed to release the verification state it kept.
    /// </summary>
    Close = 2,
    AutoCache = 3,
    AutoCacheFlush = 4,
}

/// <summary>
/// <para> TrustProviderFlags enum </para>
/// </summary>
internal enum TrustProviderFlags
{
    /// <summary>UseIE4Trust</summary>
    UseIE4Trust = 0x00000001,

    /// <summary>NoIE4Chain</summary>
    NoIE4Chain = 0x00000002,

    /// <summary>NoPolicyUsage</summary>
    NoPolicyUsage = 0x00000004,

    /// <summary>RevocationCheckNone</summary>
    RevocationCheckNone = 0x00000010,

    /// <summary>RevocationCheckEndCert</summary>
    RevocationCheckEndCert = 0x00000020,

    /// <summary>RevocationCheckChain</summary>
    RevocationCheckChain = 0x00000040,

    /// <summary>RecovationCheckChainExcludeRoot</summary>
    RecovationCheckChainExcludeRoot = 0x00000080,

    /// <summary>Safer</summary>
    Safer = 0x00000100,

    /// <summary>HashOnly</summary>
    HashOnly = 0x00000200,

    /// <summary>UseDefaultOSVerCheck</summary>
    UseDefaultOSVerCheck = 0x00000400,

    /// <summary>LifetimeSigning</summary>
    LifetimeSigning = 0x00000800
}

/// <summary>
/// <para> UIContext enum </para>
/// </summary>
internal enum UIContext
{
    /// <summary>Execute</summary>
    Execute = 0,

    /// <summary>Install</summary>
    Install = 1
}

/// <summary>
/// <para> UiChoice enum </para>
/// </summary>
internal enum UiChoice
{
    /// <summary>All</summary>
    All = 1,

    /// <summary>NoUI</summary>
    NoUI = 2,

    /// <summary>NoBad</summary>
    NoBad = 3,

    /// <summary>NoGood</summary>
    NoGood = 4
}

/// <summary>
/// <para> UnionChoice enum </para>
/// </summary>
internal enum UnionChoice
{
    /// <summary>File</summary>
    File = 1,

    /// <summary>Catalog</summary>
    Catalog = 2,

    /// <summary>Blob</summary>
    Blob = 3,

    /// <summary>Signer</summary>
    Signer = 4,

    /// <summary>Cert</summary>
    Cert = 5
}
#endregion

/*
 * Decides whether a file counts as a signed binary. Windows must verify its embedded Authenticode
 * signature through WinVerifyTrust, and the signer certificate's subject and issuer names must
 * match two fixed strings. CheckSignature runs IsTrusted first and reads the certificate only when
 * that passes. The certificate is found by taking the first signer's issuer and serial number from
 * the embedded PKCS #7 message and looking them up in that message's own certificate store. Native
 * buffers and handles are released in finally blocks, with UnmanagedPointer and WINTRUST_FILE_INFO
 * wrapping the allocations for the trust call.
 */
using System.Runtime.InteropServices;

using NLog;

namespace gardenor_control_service.VerifySignature;

/// <summary>
/// Verifies the Authenticode signature of update binaries before they are started by the service.
/// </summary>
internal static class GTSigVerify
{
    /// <summary>
    /// Compared case-insensitively with the X.500 names of the signer certificate, so any
    /// difference in order, spacing or punctuation fails the check.
    /// </summary>
    private const string ExpectedSubjectName = "CN=GALRORA Solutions GmbH, O=GALRORA Solutions GmbH, L=Sampletown, S=Baden-Württemberg, C=DE";
    private const string ExpectedIssuerName = "CN=DigiCert Trusted G4 Code Signing RSA4096 SHA384 2021 CA1, O=\"DigiCert, Inc.\", C=US";
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Verifies the file's signature chain and that the signer matches the expected certificate.
    /// </summary>
    /// <param name="fileName">Path to the file to verify.</param>
    /// <returns><c>true</c> when the signature validates and matches the expected signer.</returns>
    public static bool CheckSignature(string fileName)
    {
        // The && short-circuits, so a file that fails the chain check never reaches the
        // certificate parsing.
        return IsTrusted(fileName) && HasExpectedCertificate(fileName);
    }

    /// <summary>
    /// Native entry points from crypt32 and wintrust; SetLastError lets Marshal.GetLastWin32Error
    /// report why CryptQueryObject failed.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError = true)]
    private static extern bool CertCloseStore(nint hCertStore, uint dwFlags);

    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true)]
    private static extern nint CertFindCertificateInStore(nint hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, nint pvFindPara, nint pPrevCertContext);

    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError = true)]
    private static extern bool CertFreeCertificateContext(nint pCertContext);

    [DllImport("crypt32.dll", EntryPoint = "CryptMsgClose", SetLastError = true)]
    private static extern bool CryptMsgClose(nint hCryptMsg);

    [DllImport("crypt32.dll", EntryPoint = "CryptMsgGetParam", SetLastError = true)]
    private static extern bool CryptMsgGetParam(nint hCryptMsg, uint dwParamType, uint dwIndex, nint pvData, ref uint pcbData);

    [DllImport("crypt32.dll", EntryPoint = "CryptQueryObject", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptQueryObject(uint dwObjectType, [MarshalAs(UnmanagedType.LPWStr)] string pvObject, uint dwExpectedContentTypeFlags, uint dwExpectedFormatTypeFlags, uint dwFlags, out uint pdwMsgAndCertEncodingType, out uint pdwContentType, out uint pdwFormatType, out nint phCertStore, out nint phMsg, out nint ppvContext);

    [DllImport("Wintrust.dll", EntryPoint = "WinVerifyTrust")]
    private static extern uint WinVerifyTrust(nint hWnd, nint pgActionID, nint pWinTrustData);

    /// <summary>
    /// Uses the two-call pattern: a first call with a null buffer gets the size of signer 0's info,
    /// and a second call fills an HGlobal buffer of that size. That signer's issuer and serial
    /// number are packed into a CERT_INFO to find the matching certificate in the message store.
    /// Returns a certificate context the caller must free, or zero when any step fails.
    /// </summary>
    private static nint CryptMsgGetParam_SignerCert(nint hMsg, nint hStore)
    {
        var cbSignerInfo = 0u;
        // A zero size is treated as a failure, since there is no signer data to read.
        if (!CryptMsgGetParam(hMsg, /*CMSG_SIGNER_INFO_PARAM*/ 6u, 0u, nint.Zero, ref cbSignerInfo) || cbSignerInfo == 0u)
            return nint.Zero;

        var pSignerInfo = Marshal.AllocHGlobal((int)cbSignerInfo);
        try
        {
            if (!CryptMsgGetParam(hMsg, /*CMSG_SIGNER_INFO_PARAM*/ 6u, 0u, pSignerInfo, ref cbSignerInfo))
                return nint.Zero;

            // The copied Issuer and SerialNumber blobs still point into pSignerInfo, so that
            // buffer must stay allocated until the find call returns, which the outer finally
            // ensures.
            var signerInfo = Marshal.PtrToStructure<CMSG_SIGNER_INFO>(pSignerInfo);
            var certInfo = new CERT_INFO
            {
                Issuer = signerInfo.Issuer,
                SerialNumber = signerInfo.SerialNumber
            };

            var pCertInfo = Marshal.AllocHGlobal(Marshal.SizeOf<CERT_INFO>());
            try
            {
                Marshal.StructureToPtr(certInfo, pCertInfo, false);
                // Returns the first match only; a zero previous context starts the search at the
                // beginning of the store.
                var hCertContext = CertFindCertificateInStore(
                    hStore,
                    /*X509_ASN_ENCODING | PKCS_7_ASN_ENCODING*/ 0x00010001u,
                    0,
                    /*CERT_FIND_SUBJECT_CERT*/ 0x000B0000u,
                    pCertInfo,
                    nint.Zero);

                return hCertContext;
            }
            finally
            {
                Marshal.FreeHGlobal(pCertInfo);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(pSignerInfo);
        }
    }

    /// <summary>
    /// Accepts only a binary file with an embedded PKCS #7 signature; any native failure or
    /// exception yields false and is logged at debug level.
    /// </summary>
    private static bool HasExpectedCertificate(string fileName)
    {
        try
        {
            var success = CryptQueryObject(
                /*CERT_QUERY_OBJECT_FILE*/ 0x00000001u,
                fileName,
                /*CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED*/ 0x00000400u,
                /*CERT_QUERY_FORMAT_FLAG_BINARY*/ 0x00000002u,
                0u,
                out _,
                out _,
                out _,
                out var hStore,
                out var hMsg,
                out _);

            if (!success)
            {
                Logger.Debug("CryptQueryObject failed with error: {0}", Marshal.GetLastWin32Error());
                return false;
            }

            try
            {
                var signerCert = CryptMsgGetParam_SignerCert(hMsg, hStore);
                if (signerCert == nint.Zero)
                {
                    Logger.Debug("Could not retrieve signer certificate from message store.");
                    return false;
                }

                try
                {
                    var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(signerCert);
                    return string.Equals(certificate.SubjectName.Name, ExpectedSubjectName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(certificate.IssuerName.Name, ExpectedIssuerName, StringComparison.OrdinalIgnoreCase);
                }
                finally
                {
                    CertFreeCertificateContext(signerCert);
                }
            }
            finally
            {
                // Each handle is closed only if CryptQueryObject returned one.
                if (hStore != nint.Zero) CertCloseStore(hStore, 0);
                if (hMsg != nint.Zero) CryptMsgClose(hMsg);
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(ex);
            return false;
        }
    }

    /// <summary>
    /// A missing file is rejected before the native call; only a status of 0 counts as trusted, and
    /// any nonzero status fails.
    /// </summary>
    private static bool IsTrusted(string fileName)
    {
        if (!File.Exists(fileName))
        {
            return false;
        }

        var result = WinVerifyTrust(fileName);
        return result == 0;
    }

    /// <summary>
    /// Marshals the action GUID and a WINTRUST_DATA built from the file info into HGlobal memory,
    /// then passes both to WinVerifyTrust with no window handle. Both buffers are freed in the
    /// finally block, and the using block disposes the file info after that.
    /// </summary>
    private static uint WinVerifyTrust(string fileName)
    {
        var action = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}"); // WINTRUST_ACTION_GENERIC_VERIFY_V2

        UnmanagedPointer? pGuidUnmanaged = null;
        UnmanagedPointer? pWinTrustDataUnmanaged = null;

        var result = 0u;

        using (var fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
        {
            try
            {
                pGuidUnmanaged = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal);
                pWinTrustDataUnmanaged = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal);
                var trustData = new WINTRUST_DATA(fileInfo);

                var pGuid = (nint)pGuidUnmanaged;
                var pTrustData = (nint)pWinTrustDataUnmanaged;

                Marshal.StructureToPtr(action, pGuid, true);
                Marshal.StructureToPtr(trustData, pTrustData, true);

                result = WinVerifyTrust(nint.Zero, pGuid, pTrustData);

                return result;
            }
            finally
            {
                pGuidUnmanaged?.Dispose();
                pWinTrustDataUnmanaged?.Dispose();
            }
        }
    }
}

/// <summary>
/// Describes the file whose trust is verified by WinVerifyTrust.
/// </summary>
internal struct WINTRUST_FILE_INFO : IDisposable
{
    /// <summary>
    /// Size of this structure in bytes.
    /// </summary>
    public uint cbStruct;

    /// <summary>
    /// Required, non-optional pwszFilePath member of the WINTRUST_FILE_INFO structure.
    /// </summary>
    [MarshalAs(UnmanagedType.LPTStr)]
    public string pcwszFilePath;

    /// <summary>
    /// Optional handle to the open file.
    /// </summary>
    public nint hFile;

    /// <summary>
    /// Optional. Contains the specific subject GUID used to find a corresponding registered
    /// subject interface and subsequently a counter signed timestamp.
    /// </summary>
    public nint pgKnownSubject;

    /// <summary>
    /// cbStruct is set to the marshalled size of this struct. A non-empty subject GUID is copied
    /// into HGlobal memory that Dispose frees; with Guid.Empty, as passed by WinVerifyTrust above,
    /// nothing is allocated.
    /// </summary>
    public WINTRUST_FILE_INFO(string fileName, Guid subject)
    {
        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

        pcwszFilePath = fileName;

        if (subject != Guid.Empty)
        {
            pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
            Marshal.StructureToPtr(subject, pgKnownSubject, true);
        }
        else
        {
            pgKnownSubject = nint.Zero;
        }

        hFile = nint.Zero;
    }

    /// <summary>
    /// Disposes of unmanaged resources associated with the WINTRUST_FILE_INFO structure.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }

    private void Dispose(bool disposing)
    {
        // Release the unmanaged subject GUID.
        if (!disposing || pgKnownSubject == nint.Zero)
        {
            return;
        }

        Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
        Marshal.FreeHGlobal(pgKnownSubject);
    }
}

/// <summary>
/// Owns one unmanaged pointer and frees it with the allocator named at construction. The implicit
/// nint conversion exposes the raw pointer, which reads as zero after disposal.
/// </summary>
internal class UnmanagedPointer : IDisposable
{
    private readonly AllocMethod m_meth;
    private nint m_ptr;

    internal UnmanagedPointer(nint ptr, AllocMethod method)
    {
        m_meth = method;
        m_ptr = ptr;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Zero means already freed or never set, so a second Dispose, or the finalizer running
        // after Dispose, does nothing.
        if (m_ptr == nint.Zero)
        {
            return;
        }

        // Other AllocMethod values free nothing but still clear the pointer.
        if (AllocMethod.HGlobal == m_meth)
        {
            Marshal.FreeHGlobal(m_ptr);
        }
        else if (AllocMethod.CoTaskMem == m_meth)
        {
            Marshal.FreeCoTaskMem(m_ptr);
        }

        m_ptr = nint.Zero;
    }

    public static implicit operator nint(UnmanagedPointer ptr)
    {
        return ptr.m_ptr;
    }

    /// <summary>
    /// Our finalizer if dispose wasn't called.
    /// </summary>
    ~UnmanagedPointer()
    {
        // Exceptions are swallowed because an exception escaping a finalizer ends the process.
        try
        {
            Dispose(false);
        }
        catch
        {
        }
    }
}

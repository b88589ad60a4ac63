/*
 * Writes an embedded DLL byte array to disk and requires the file to carry a verifiable signing
 * certificate. It compares the SHA-256 of the embedded bytes with any file already on disk and
 * rewrites the file only when they differ. Then it reads the signer certificate from the file and
 * checks its chain. Any failure in that check is raised as AccessViolationException.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace quamebex.Lics;

public static class GTResourceExtractor
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    ///     Extractor
    /// </summary>
    /// <param name="resource">byte[] resource</param>
    /// <param name="dllPath">Path where the dll should written to</param>
    /// <param name="filename">Resource name</param>
    /// <exception cref="AccessViolationException">Accessing location is denied and could result in memory damage</exception>
    public static void Extract(byte[] resource, string dllPath, string filename)
    {
        _ = Directory.CreateDirectory(dllPath);

        var isSameFile = false;
        // Uppercase hex without dashes; it is only compared for equality with the hash of the file
        // on disk.
        var checkSumEmbedded = BitConverter.ToString(SHA256.HashData(resource)).Replace("-", string.Empty);
        var dllFilePath = Path.Combine(dllPath, filename);

        if (File.Exists(dllFilePath))
        {
            var bytesOnDisk = File.ReadAllBytes(dllFilePath);
            var checkSumOnDisk = BitConverter.ToString(SHA256.HashData(bytesOnDisk)).Replace("-", string.Empty);
            isSameFile = checkSumEmbedded == checkSumOnDisk;
        }

        if (!isSameFile)
        {
            // The write is outside the try, so a failed write propagates as its own exception
            // rather than as AccessViolationException.
            File.WriteAllBytes(dllFilePath, resource);
        }

        try
        {
            // Runs even when the file on disk already matched, so every call verifies the file. An
            // unsigned file makes this call throw.
            var cert = X509Certificate.CreateFromSignedFile(dllFilePath);
            X509Certificate2 x509Cert2 = new(cert);

            // verify the chain
            if (!x509Cert2.Verify())
            {
                throw new CryptographicException("Certificate chain could not be verified.");
            }
        }
        catch
        {
            Logger.Info($"{dllFilePath} is not verified!. Aborting.");
            // Every exception from the signature check, including the one thrown for a failed
            // chain, is replaced by this one. The original exception is not logged.
            throw new AccessViolationException("dll is corrupt.");
        }
    }
}

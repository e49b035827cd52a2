using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.Crypt32;

/// <summary>
/// Basic certificate object.
/// Note: the real definition can be found in mincrypt.h, crypto-internal\windows\crypt\include\mincrypt.h
/// We need to define it here to work with the CertSetCertificateContextProperty and related APIs
/// Field order mirrors the native CERT_CONTEXT, so do not reorder. CertEncoded returns a managed
/// copy.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CERT_CONTEXT
{
    /// <summary>
    /// Field order and types must match the native certificate context, because instances are read
    /// from native memory.
    /// </summary>
    public uint dwCertEncodingType;
    private nint pbCertEncoded;
    private uint cbCertEncoded;
    private nint pCertInfo;
    public nint hCertStore;

    /// <summary>
    /// Each access copies cbCertEncoded bytes into a new array, so callers get independent copies.
    /// </summary>
    public byte[] CertEncoded
    {
        get
        {
            var managedCertEncoded = new byte[cbCertEncoded];
            Marshal.Copy(pbCertEncoded, managedCertEncoded, 0, (int)cbCertEncoded);
            return managedCertEncoded;
        }
    }
}

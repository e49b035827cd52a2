using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.Crypt32;

/// <summary>
/// Field order mirrors the native CERT_CONTEXT, so do not reorder. CertEncoded returns a managed
/// copy.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct CERT_CONTEXT
{
    public uint dwCertEncodingType;
    nint pbCertEncoded;
    uint cbCertEncoded;
    nint pCertInfo;
    public nint hCertStore;

    public byte[] CertEncoded
    {
        get
        {
            var pEncoded = new byte[cbCertEncoded];
            Marshal.Copy(pbCertEncoded, pEncoded, 0, (int)cbCertEncoded);
            return pEncoded;
        }
    }
}

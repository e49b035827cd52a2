using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;


namespace Torderel.CalvaNor.AuthToken.SmartCard
{
    /// <summary>
    /// Provides native functions for OnSmartcardCertificateProvider
    /// </summary>
    public static class NativeMethods
    {
        private const string RCrypt32DllName = "crypt32.dll";

        /// <summary>
        /// Retrieves a certificate context's property. The function copies the property to a buffer.
        /// </summary>
        /// <param name="pCertContext">A pointer to the certificate context whose property is to be retrieved.</param>
        /// <param name="dwPropId">The identifier of the property to be retrieved. For valid values for the dwPropId parameter, see <see cref="CertificateContextProperties"/>.</param>
        /// <param name="pvData">A pointer to the buffer to receive the data.</param>
        /// <param name="pcbData">On input, a pointer to a <see cref="uint"/> value that contains the size, in bytes, of the buffer pointed to by the pvData parameter. On output, the <see cref="uint"/> value is updated with the number of bytes copied to the buffer pointed to by pvData.</param>
        /// <returns>
        /// Returns TRUE if a property has been found.
        /// </returns>
        [DllImport(RCrypt32DllName, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern bool CertGetCertificateContextProperty(nint pCertContext, uint dwPropId, nint pvData, ref uint pcbData);
    }
}

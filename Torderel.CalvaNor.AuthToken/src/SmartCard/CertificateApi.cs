using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.AuthToken.SmartCard
{
    // ReSharper disable once InconsistentNaming
    internal class CertificateApi : IDisposable
    {
        private readonly ILogger<CertificateSelector> _logger;
        private bool _disposed;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="logger"></param>
        public CertificateApi(ILogger<CertificateSelector> logger)
        {
            _logger = logger;

            _logger.LogInformation("Constructor");
        }

        /// <summary>
        /// Read the cert's private key container property extension.
        /// The private key container is the parent folder of all key files.
        /// </summary>
        internal static CryptKeyProvInfo GetKeyProviderInfo(IntPtr pCertContext)
        {
            var pProviderInfo = IntPtr.Zero;
            try
            {
                // get the size of data
                uint dataLen = 0;
                // The first call passes a null buffer and only fills dataLen with the required
                // size. The second call fills the buffer.
                GetCertificateContextProperty(pCertContext, CertificateContextProperties.CertKeyProvInfoPropId, IntPtr.Zero, ref dataLen);

                // allocate memory for native data
                pProviderInfo = Marshal.AllocHGlobal((int)dataLen);

                // get native data
                GetCertificateContextProperty(pCertContext, CertificateContextProperties.CertKeyProvInfoPropId, pProviderInfo, ref dataLen);

                // marshal data and return
                return (CryptKeyProvInfo)Marshal.PtrToStructure(pProviderInfo, typeof(CryptKeyProvInfo))!;
            }

            catch (Exception)
            {
                return new CryptKeyProvInfo
                {
                    cProvParam = 0,
                    dwProvType = 0,
                    dwFlags = 0,
                    rgProvParam = IntPtr.Zero,
                    dwKeySpec = 0
                };
            }
            finally
            {
                if (pProviderInfo != IntPtr.Zero)
                    Marshal.FreeHGlobal(pProviderInfo);
            }
        }

        /// <summary>
        /// Read the specified property extension of the certificate.
        /// </summary>
        /// <param name="pCertContext">handle</param>
        /// <param name="dwPropId">the cert data to be retrieved/param>
        /// <param name="pvData">buffer to fill</param>
        /// <param name="pcbData">size of the buffer</param>
        // ReSharper disable once InconsistentNaming
        internal static void GetCertificateContextProperty(IntPtr pCertContext, CertificateContextProperties dwPropId, IntPtr pvData, ref uint pcbData)
        {
            //[IN] PCCERT_CONTEXT pCertContext	
            //[IN] DWORD dwPropId     CERT_KEY_PROV_INFO_PROP_ID  "CertKeyProvInfo" Property Identifier   Contains CRYPT_KEY_PROV_INFO.
            //[IN] void *pvData,                          NULL to Get Size
            //[IN] DWORD *pccbData

            if (!NativeMethods.CertGetCertificateContextProperty(pCertContext, (uint)dwPropId, pvData, ref pcbData))
            {
                // throw
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Extracts the key container name from the certificate 
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        internal static string GetKeyContainerName(X509Certificate2 certificate)
        {
            // A failed read gives dwKeySpec 0, and that only passes the check if KeyNumber defines
            // 0.
            var certKeyProvInfo = GetKeyProviderInfo(certificate.Handle);

            // dwKeySpec
            // This member of the CERT_CONTEXT structure can be AT_SIGNATURE, AT_KEYEXCHANGE, or 0. For more information,
            // see the definition of CRYPT_KEY_PROV_INFO.
            KeyNumber keySpec = (KeyNumber)certKeyProvInfo.dwKeySpec;
            if (!Enum.IsDefined(typeof(KeyNumber), keySpec))
            {
                throw new Exception("invalid KeySpec: " + certKeyProvInfo.dwKeySpec);
            }

            if (certKeyProvInfo.pwszContainerName == null)
            {
                throw new NullReferenceException("invalid ContainerName");
            }

            return certKeyProvInfo.pwszContainerName;
        }

        /// <summary>
        /// Inspects the container name of a SmartCard certificate.
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        internal bool CheckKeyContainerName(X509Certificate2 certificate)
        {
            X509KeyUsageExtension? x509KeyUsageExt = null;

            try
            {
                foreach (var ext in certificate.Extensions)
                {
                    // Keyusage - Oid
                    if (string.CompareOrdinal(ext.Oid!.Value, "2.5.29.15") == 0)
                    {
                        x509KeyUsageExt = (X509KeyUsageExtension)ext;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error (Exception) - " + e.Message + "on getting oid");
            }

            var userId = string.Empty;
            try
            {
                // The selector is created with a null logger, which its constructor allows. It
                // also reads the whole current user store just to parse the subject.
                using (var selector = new CertificateSelector(null))
                {
                    userId = selector.GetUserId(certificate);
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error (Exception) - " + e.Message + "on getting userId");
            }

            try
            {
                if (x509KeyUsageExt != null)
                {
                    // read the certificate's key container
                    string keyContainerName = GetKeyContainerName(certificate);
                    var keyUsageFlags = x509KeyUsageExt.KeyUsages;

                    _logger.LogInformation("UserId: {0} KeyContainerName: {1} KeyUsageFlags: {2}", userId, keyContainerName, keyUsageFlags);

                    // certificate type is DigitalSignature, check for DigitalSignature key prefix
                    if (keyUsageFlags == X509KeyUsageFlags.DigitalSignature)
                    {
                        if (keyContainerName.StartsWith("s;"))
                        {
                            // certificate is DigitalSignature format, get user id from key container
                            string[] parts = keyContainerName.Split(';');
                            // A container name with no second part throws here and is caught below.
                            if (parts[1].Length == 20 && parts[1].All(char.IsAsciiDigit))
                            {
                                // user id is same, allow certificate
                                if (string.IsNullOrEmpty(userId) || parts[1] == userId)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    // certificate type is DataEncipherment + KeyEncipherment, check for Encrypting key prefix
                    else if (keyUsageFlags == (X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment))
                    {
                        if (keyContainerName.StartsWith("e;"))
                        {
                            // certificate is Encryption format, get user id from key container
                            string[] parts = keyContainerName.Split(';');
                            if (parts[1].Length == 20 && parts[1].All(char.IsAsciiDigit))
                            {
                                if (string.IsNullOrEmpty(userId) || parts[1] == userId)
                                {
                                    //Typen lt. Spezifikation: 01=service auth, 10=single auth, 11=allround. 
                                    if (parts.Length == 3 && parts[2] == "01")
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error (Exception) - " + e.Message + "on checking keyContainer");
            }

            return false;
        }

        /// <summary>
        /// IDispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// There are no unmanaged resources; this only marks the instance as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// The logger field is used without a null check here. It is always assigned in the
        /// constructor.
        /// </summary>
        ~CertificateApi()
        {
            _logger.LogInformation("Destructor");
            Dispose(false);
        }
    }
}

using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using Torderel.CalvaNor.Foundation.DataStructures;
using Torderel.CalvaNor.Foundation.System.Native;
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Torderel.CalvaNor.Cryptography
{
    public static class RSACryptoServiceProviderExtensions
    {
        public static RSACryptographicKey GetCryptographicKey(this RSACryptoServiceProvider rsa)
        {
            // This cast assumes User is 0 and Machine is 1.
            var cryptographicContext = (CryptographicContext)(rsa.CspKeyContainerInfo.MachineKeyStore ? 1 : 0);

            // explicitly enable access to cryptographic keys of not authenticated containers when having Administrator rights
            var flags = Crypt.GetAcquireContextFlags(SilentMode.On, cryptographicContext); // do not set CRYPT_VERIFYCONTEXT flag for private keys

            // The real container is acquired without a verify context, because the key and
            // certificate queries need private key access.
            using (var hProvider = Crypt.AcquireContext(rsa.CspKeyContainerInfo.KeyContainerName, rsa.CspKeyContainerInfo.ProviderName, 
                (ProviderType)(uint)rsa.CspKeyContainerInfo.ProviderType, flags))
            {
                ProviderImplementation implementationFlags;

                // COSS API reports not signal for unknown HardwareStationController devices
                try
                {
                    implementationFlags = Crypt.GetImplementionFlags(hProvider);
                }
                catch (CryptographicException ex)
                when (ex.ObjectNotFound())
                {
                    implementationFlags = ProviderImplementation.Unknown;
                }

                // The user key handle is disposed before returning. Only the values read from it
                // reach the result.
                using (var hUserKey = Crypt.GetUserKey(hProvider, rsa.CspKeyContainerInfo.KeyNumber))
                {
                    var keyLength = Crypt.GetUserKeyLength(hUserKey);

                    X509Certificate2? certificate;
                    try
                    {
                        certificate = Crypt.GetUserKeyCertificate(hUserKey);
                    }
                    catch (CryptographicException ex)
                    when (ex.ObjectNotFound())
                    {
                        // the certificate member is null if not found within a user key
                        certificate = null;
                    }

                    return CryptographicKey.Create(cryptographicContext,
                        rsa.CspKeyContainerInfo.ProviderName, (ProviderType)(uint)rsa.CspKeyContainerInfo.ProviderType, rsa.CspKeyContainerInfo.KeyContainerName, 
                        rsa.CspKeyContainerInfo.KeyNumber, KeyAlgorithm.RSA, implementationFlags, keyLength,
                        certificate
                    ) as RSACryptographicKey /* the result must be a RSACryptographicKey, otherwise that would be an unexpected exception */;
                }
            }
        }

        /// <summary>
        /// verify the the PIN for SCard or PIN Pad (STAR CONTROLLER) devices.
        /// PIN pad is a device connected to a desktop computer. It works like a SmartCard: it has a key built-in, but the PIN resides with the user.
        /// The private keys path has the signature and the key exchange key path.
        /// For SHA256without1Prikey: a single keyPair is used for signature and key exchange and the path is null.
        /// </summary>
        /// <param name="rsa">the instance to be verified for</param>
        /// <param name="silentMode">value to control invocation of prompt for missing PIN</param>
        /// <exception>source of exceptions</exception>
        ///<exception cref="CryptographicException">source of exceptions</exception>
        public static void VerifyKeyPassword(this RSACryptoServiceProvider rsa, SilentMode silentMode)
        {
            // An empty password tests whether the card is already unlocked. A locked card makes
            // the constructor throw a wrong-PIN error.
            var cspParameters = new CspParameters(rsa.CspKeyContainerInfo.ProviderType, rsa.CspKeyContainerInfo.ProviderName, rsa.CspKeyContainerInfo.KeyContainerName)
            {
                KeyNumber = (int)rsa.CspKeyContainerInfo.KeyNumber,
                KeyPassword = new SecureString() // empty password until card is unlocked
            }; // here we get a systemexception with "PIN is incorrect" because not acquireable
            // Flags are set only in silent mode. In any other mode the provider may prompt for the
            // PIN.
            if (SilentMode.On == silentMode) cspParameters.Flags = CspProviderFlags.NoPrompt;

            // The provider is built only to trigger the acquire, and it is disposed at once.
            using (new RSACryptoServiceProvider(cspParameters))
            {
            }
        }

        /// <summary>
        /// verify the the PIN for SCard or PIN Pad (STAR CONTROLLER) devices.
        /// PIN pad is a device connected to a desktop computer. It works like a SmartCard: it has a key built-in, but the PIN resides with the user.
        /// The private keys path has the signature and the key exchange key path.
        /// For SHA256without1Prikey: a single keyPair is used for signature and key exchange and the path is null.
        /// </summary>
        /// <param name="rsa">the instance to be verified for</param>
        /// <param name="silentMode">value to control invocation of prompt for missing PIN</param>
        /// <exception>source of exceptions</exception>
        ///<exception cref="CryptographicException">source of exceptions</exception>
        public static void VerifyKeyPassword(this RSACryptoServiceProvider rsa, SecureString pin, SilentMode silentMode)
        {
            var cspParameters = new CspParameters(rsa.CspKeyContainerInfo.ProviderType, rsa.CspKeyContainerInfo.ProviderName, rsa.CspKeyContainerInfo.KeyContainerName)
            {
                KeyNumber = (int)rsa.CspKeyContainerInfo.KeyNumber,
                KeyPassword = pin
            }; // here we get a systemexception with "PIN is incorrect" because not acquirable
            if (SilentMode.On == silentMode) cspParameters.Flags = CspProviderFlags.NoPrompt;

            using (new RSACryptoServiceProvider(cspParameters))
            {
            }
        }

        public static void ResetTorderelSmartcardPin(this RSACryptoServiceProvider rsa)
        {
            // the case to reset the pin is always false interpretable, therefore we have to throw the SCARD_E_INVALID_PARAMETER explictly 
            try
            {
                rsa.VerifyKeyPassword(TorderelResetPinCachePin.SecureString, SilentMode.On);
                throw new CalvaNorCryptographicException(Define.SCARD_E_INVALID_PARAMETER);
            }
            catch (CryptographicException ex)
            when (ex.SmartcardPinIsWrong())
            {
                // The wait uses the registry timeout only for the base smart card provider. Every
                // other provider waits just 50 ms.
                Thread.Sleep(CryptoServiceProviderExtensions.GetTransactionTimeoutMilliseconds(
                    new CryptoServiceProvider(rsa.CspKeyContainerInfo.ProviderName, (ProviderType)(uint)rsa.CspKeyContainerInfo.ProviderType)) + 50);
            }
        }
    }
}

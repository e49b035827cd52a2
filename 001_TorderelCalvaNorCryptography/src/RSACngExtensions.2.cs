using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Foundation.DataStructures;
using Torderel.CalvaNor.Foundation.System.Native;
using Microsoft.Win32.SafeHandles;
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Torderel.CalvaNor.Cryptography
{
    public static class RSACngExtensions
    {
        // NCRYPT_SILENT_FLAG
        private const CngPropertyOptions SilentPropertyOptions = (CngPropertyOptions)0x40;

        public static RSACryptographicKey GetCryptographicKey(this RSACng rsa)
        {
            CryptographicContext cryptographicContext;
            try
            {
                // Detecting user or machine scope can throw on some runtimes. In that case it
                // falls back to User.
                cryptographicContext = NCrypt.IsMachineKey(rsa.Key.Handle)
                    ? CryptographicContext.Machine
                    : CryptographicContext.User;
            }
            catch (CryptographicException)
            {
                // IsMachineKey is not available on Mono
                cryptographicContext = CryptographicContext.User;
            }

            ProviderImplementation implementationFlags;

            // COSS API reports not signal for unknown HardwareStationController devices
            try
            {
                implementationFlags = NCrypt.GetImplementationFlags(rsa.Key.ProviderHandle);
            }
            catch (CryptographicException ex)
            when (ex.ObjectNotFound())
            {
                implementationFlags = ProviderImplementation.Unknown;
            }

            // The key spec is not exposed by CngKey, so it is found by matching the key name in
            // the provider's key enumeration.
            var keySpec = default(KeyNumber);
            var flags = NCrypt.GetOpenStorageProviderFlags(SilentMode.On, cryptographicContext);

            using (var hProvider = NCrypt.OpenProvider(rsa.Key.Provider.Provider, flags))
            {
                // if has to be unqiue, see OperationalProcedure of CalvaNor Security Provider
                var keys = NCrypt.EnumKeys(hProvider, cryptographicContext).FindAll(item => item.Name == rsa.Key.KeyName);
                // A name that matches several keys would make the key spec ambiguous, so this
                // throws instead of picking one.
                if (keys.Count > 1)
                {
                    throw new InvalidOperationException("rsa key name is not unique");
                }

                if (keys.Count == 0)
                {
                    throw new InvalidOperationException("rsa key name not found");
                }

                keySpec = keys[0].KeyNumber;
            }

            var keyLength = NCrypt.GetKeyLength(rsa.Key.Handle);

            X509Certificate2? certificate;
            try
            {
                certificate = NCrypt.GetKeyCertificate(rsa.Key.Handle);
            }
            catch (CryptographicException ex)
            when (ex.ObjectNotFound())
            {
                // the certificate member is null if not found within a user key
                certificate = null;
            }

            // The as-cast yields null if Create returns a different key type.
            return CryptographicKey.Create(cryptographicContext,
                rsa.Key.Provider.Provider, ProviderType.CNG, rsa.Key.KeyName,
                keySpec, KeyAlgorithm.RSA, implementationFlags, keyLength,
                certificate
            ) as RSACryptographicKey /* the result must be a RSACryptographicKey, otherwise that would be an unexpected exception */;
        }

        /// <summary>
        /// verify the the PIN for SCard or PIN Pad (STAR CONTROLLER) devices.
        /// PIN pad is a device connected to a desktop computer. It works like a SmartCard: it has a key built-in, but the PIN resides with the user.
        /// Acquiring the context requires the PIN. The private keys path has the signature and the key exchange key path.
        /// For SHA256without1Prikey: a single keyPair is used for signature and key exchange and the path is null.
        /// </summary>
        /// <param name="rsa">the instance to be verified for</param>
        /// <param name="silentMode">value to control invocation of prompt for missing PIN</param>
        /// <exception>source of exceptions</exception>
        ///<exception cref="CryptographicException">source of exceptions</exception>
        public static void VerifySmartcardPin(this RSACng rsa, SilentMode silentMode)
        {
            // The key is reopened with the requested silent mode so the PIN is checked on a fresh
            // handle. An empty PIN property tests whether the card is already unlocked.
            using var rsaSmartcard = rsa.GetCryptographicKey().GetRSA(silentMode);

            (rsaSmartcard as RSACng)!.Key.SetProperty(
                new CngProperty("SmartCardPin", Array.Empty<byte>(), SilentPropertyOptions));
        }

        /// <summary>
        /// verify the the PIN for SCard or PIN Pad (STAR CONTROLLER) devices.
        /// PIN pad is a device connected to a desktop computer. It works like a SmartCard: it has a key built-in, but the PIN resides with the user.
        /// Acquiring the context requires the PIN. The private keys path has the signature and the key exchange key path.
        /// For SHA256without1Prikey: a single keyPair is used for signature and key exchange and the path is null.
        /// </summary>
        /// <param name="rsa">the instance to be verified for</param>
        /// <param name="silentMode">value to control invocation of prompt for missing PIN</param>
        /// <exception>source of exceptions</exception>
        ///<exception cref="CryptographicException">source of exceptions</exception>
        public static void VerifySmartcardPin(this RSACng rsa, SecureString pin, SilentMode silentMode)
        {
            // The PIN is copied into zeroing unmanaged memory and pinned bytes. Both are disposed
            // in reverse order, wiping the PIN copies after SetProperty.
            using var zeroSecureString = SafeZeroSecureStringHandle.AllocGlobalUnicode(pin);

            using var zeroUnicodeBytes = zeroSecureString.GetZeroPinnedByteArray();

            using var rsaSmartcard = rsa.GetCryptographicKey().GetRSA(silentMode);

            (rsaSmartcard as RSACng)!.Key.SetProperty(
                new CngProperty("SmartCardPin", zeroUnicodeBytes.Bytes, SilentPropertyOptions));
        }

        public static void ResetTorderelSmartcardPin(this RSACng rsa)
        {
            // the case to reset the pin is always false interpretable, therefore we have to throw the SCARD_E_INVALID_PARAMETER explictly 
            try
            {
                // The reset value is sent as a PIN. A card that accepts it would be unexpected, so
                // that case is turned into SCARD_E_INVALID_PARAMETER.
                rsa.VerifySmartcardPin(TorderelResetPinCachePin.SecureString, SilentMode.On);
                throw new CalvaNorCryptographicException(Define.SCARD_E_INVALID_PARAMETER);
            }
            catch (CryptographicException ex)
            when (ex.SmartcardPinIsWrong())
            {
                // A wrong-PIN error is the expected result of a reset. The sleep of transaction
                // timeout plus 50 ms lets the provider's transaction end before the next call.
                Thread.Sleep(CngProviderExtensions.GetTransactionTimeoutMilliseconds(rsa.Key.Provider) + 50);
            }
        }
    }
}

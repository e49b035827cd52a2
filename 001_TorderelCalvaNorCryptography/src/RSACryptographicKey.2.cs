using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.X509Certificates;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// RSA specialized cryptographic key class with type information about its cryptographic service provider.
    /// </summary>
    public sealed class RSACryptographicKey : CryptographicKey
    {
        /// <summary>
        /// Extracts additional informations for an RSACryptographicKey instance.
        /// </summary>
        /// <param name="key">the instance to be extracted with additional informations</param>
        internal RSACryptographicKey(CryptographicKey key)
            : base(key.Context, key.ContainerName, key.LegacyKeySpec, key.KeyAlgorithm, key.KeyLength, key.Provider, key.Certificate)
        {
            //
            // beware of invoking any stuff which is calling this instance later in this constructor
            //
            using (var rsa = GetRSA(SilentMode.On) /* source of exceptions */)
            {
                // public key is always accessible
                RSAPublicKey = rsa.ExportPublicRSAParameters();
            }
        }

        /// <summary>
        /// The key opens through CNG or CryptoAPI according to the provider type, and the caller
        /// disposes the returned RSA.
        /// </summary>
        public override RSA GetRSA(SilentMode silentMode)
        {
            //
            // if not explictly stated before: default provider is CNG for OS minimal version >= Vista
            //
            if (Provider.Type == ProviderType.CNG) return GetRSACng(silentMode);

            return GetRSACryptoServiceProvider(silentMode);
        }

        private CspParameters GetCspParameters(SilentMode silentMode)
        {
            if (Provider.Type == ProviderType.CNG) throw new InvalidOperationException($"cannot convert {nameof(CryptographicKey)} to {nameof(CspParameters)}: {nameof(ProviderType)} is invalid: {Provider.Type}");

            // KeyNumber must match LegacyKeySpec. With UseExistingKey set, a wrong spec fails
            // instead of creating a key.
            var cspParameters = new CspParameters((int)Provider.Type, Provider.Name, ContainerName)
            {
                KeyNumber = (int)LegacyKeySpec,
                Flags = 0
            };
            cspParameters.Flags |= CspProviderFlags.UseExistingKey; // each key-container may have at most two keys, you MUST specify the key-type (KeyNumber) when using an existing key as op msdn
            if (silentMode == SilentMode.On) cspParameters.Flags |= CspProviderFlags.NoPrompt;
            if (Context == CryptographicContext.Machine) cspParameters.Flags |= CspProviderFlags.UseMachineKeyStore;
            return cspParameters;
        }

        private RSACryptoServiceProvider GetRSACryptoServiceProvider(SilentMode silentMode) => new RSACryptoServiceProvider(GetCspParameters(silentMode));

        /// <summary>
        /// Only Machine adds a flag. Any other context value throws rather than silently defaulting
        /// to User.
        /// </summary>
        private CngKeyOpenOptions GetCngKeyOpenOptions(SilentMode silentMode)
        {
            var openOptions = CngKeyOpenOptions.None;
            // silent
            if (silentMode == SilentMode.On) openOptions |= CngKeyOpenOptions.Silent;

            // context
            switch (Context)
            {
                case CryptographicContext.User:
                    openOptions |= CngKeyOpenOptions.None;
                    break;
                case CryptographicContext.Machine:
                    openOptions |= CngKeyOpenOptions.MachineKey;
                    break;
                default:
                    throw new ArgumentException("invalid value for " + nameof(CryptographicContext) + ": " + Context.ToString());
            }

            return openOptions;
        }

        private CngKeyHandleOpenOptions GetCngKeyHandleOpenOptions()
        {
            var options = CngKeyHandleOpenOptions.None;

            // context
            switch (Context)
            {
                case CryptographicContext.User:
                case CryptographicContext.Machine:
                    break;
                default:
                    throw new ArgumentException("invalid value for " + nameof(CryptographicContext) + ": " + Context.ToString());
            }

            return options;
        }

        private CngKey GetCngKey(SilentMode silentMode)
        {
            if (Provider.Type != ProviderType.CNG) throw new InvalidOperationException($"cannot convert {nameof(CryptographicKey)} to {nameof(CngKey)}: {nameof(ProviderType)} is invalid: {Provider.Type}");

            var flags = NCrypt.GetOpenStorageProviderFlags(silentMode, Context);
            using (var hProvider = NCrypt.OpenProvider(Provider.Name, flags))
            {
                var flags2 = NCrypt.GetOpenKeyFlags(silentMode, Context);
                // The raw handle is owned here until CngKey.Open succeeds. If Open fails, the
                // catch closes the handle so it does not leak.
                var handle = NCrypt.OpenNCryptKeyHandle(hProvider, ContainerName, LegacyKeySpec, flags2);
                try
                {
                    var openOptions = GetCngKeyHandleOpenOptions();

                    // !!! source of exceptions, also nasty things, sometimes i/o operations to the disk :( !!!
                    // !!! beware: the invoker must close the handle, cannot dispose it !!!
                    return CngKey.Open(handle, openOptions);
                }
                catch
                {
                    // when failure the resource is not responsible anymore, because creation failed
                    handle.Close();
                    throw;
                }
            }
        }

        private RSACng GetRSACng(SilentMode silentMode) => new RSACng(GetCngKey(silentMode));
    }
}

using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography
{
  /// <exclude />
  /// <summary>
  /// RSA specialized cryptographic key class with type information about its cryptographic service provider.
  /// </summary>
  [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
  public sealed class RSACryptographicKey : CryptographicKey
  {
    /// <summary>
    /// The public key is read from the provider at most once, on first use, and shared across
    /// threads.
    /// </summary>
    private readonly Lazy<PublicRSAParameters> _rsaPublicKey;

    /// <summary>
    /// Copies all key data from a generic key produced by CryptographicKey.Create.
    /// Extracts additional informations for an RSACryptographicKey instance.
    /// </summary>
    /// <param name="key">the instance to be extracted with additional informations</param>
    internal RSACryptographicKey(CryptographicKey key)
      : base(key.Context, key.ContainerOrKeyName, key.LegacyKeySpec, key.KeyAlgorithm, key.KeyLength, key.Provider, key.Certificate)
    {
      _rsaPublicKey = new Lazy<PublicRSAParameters>(ExportPublicRSAParameters, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public override PublicRSAParameters RSAPublicKey
    {
      get
      {
        return _rsaPublicKey.Value;
      }
      // The setter always throws; the value comes only from the stored key.
      protected set
      {
        throw new NotSupportedException($"{nameof(RSAPublicKey)} is computed lazily and cannot be set");
      }
    }

    [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Torderel.CalvaNor.Cryptography.RSAExtensions.ExportPublicRSAParameters(System.Security.Cryptography.RSA)")]
    private PublicRSAParameters ExportPublicRSAParameters()
    {
      // Opened silently so reading the public key never prompts for a PIN.
      using (RSA rsa = GetRSA(SilentMode.On))
      {
        return rsa.ExportPublicRSAParameters();
      }
    }

    /// <summary>
    /// Each call opens a new RSA object that the caller must dispose.
    /// </summary>
    public override RSA GetRSA(SilentMode silentMode)
    {
      //
      // if not explictly stated before: default provider is CNG for OS minimal version >= Vista
      //
      switch (Provider.Type)
      {
        case ProviderType.Cng:
          return GetRSACng(silentMode);

        default:
          return GetRSACryptoServiceProvider(silentMode);
      }
    }

    private CspParameters GetCspParameters(SilentMode silentMode)
    {
      if (Provider.Type == ProviderType.Cng)
      {
        throw new InvalidOperationException($"cannot convert {nameof(CryptographicKey)} to {nameof(CspParameters)}: {nameof(ProviderType)} is invalid: {Provider.Type}");
      }

      // KeyNumber must match LegacyKeySpec. With UseExistingKey set, a wrong spec fails
      // instead of creating a key.
      var cspParameters = new CspParameters((int)Provider.Type, Provider.Name, ContainerOrKeyName)
      {
        KeyNumber = (int)LegacyKeySpec
      };

      // UseExistingKey makes the constructor fail instead of creating a new key when the container
      // is missing.
      // each key-container may have at most two keys, you MUST specify the key-type (KeyNumber) when using an existing key as op msdn
      cspParameters.Flags |= CspProviderFlags.UseExistingKey;

      if (silentMode == SilentMode.On)
      {
        cspParameters.Flags |= CspProviderFlags.NoPrompt;
      }

      if (Context == CryptographicContext.Machine)
      {
        cspParameters.Flags |= CspProviderFlags.UseMachineKeyStore;
      }

      return cspParameters;
    }

    private RSACryptoServiceProvider GetRSACryptoServiceProvider(SilentMode silentMode)
    {
      var cspParameters = GetCspParameters(silentMode);

      return new RSACryptoServiceProvider(cspParameters);
    }

    private CngKey GetCngKey(SilentMode silentMode)
    {
      if (Provider.Type != ProviderType.Cng)
      {
        throw new InvalidOperationException($"cannot convert {nameof(CryptographicKey)} to {nameof(CngKey)}: {nameof(ProviderType)} is invalid: {Provider.Type}");
      }
      OpenStorageProviderFlags openStorageProviderFlags = Native.NCrypt.GetOpenStorageProviderFlags(silentMode, Context);
      using (var hProvider = Native.NCrypt.OpenProvider(Provider.Name, openStorageProviderFlags))
      {
        OpenKeyFlags openKeyFlags = Native.NCrypt.GetOpenKeyFlags(silentMode, Context);
        using (var key = Native.NCrypt.OpenNCryptKeyHandle(hProvider, ContainerOrKeyName, LegacyKeySpec, openKeyFlags))
        {
          // CngKey.Open takes its own reference, so the native handle can be disposed here.
          // !!! source of exceptions, also nasty things, sometimes i/o operations to the disk :( !!!
          return CngKey.Open(key, CngKeyHandleOpenOptions.None);
        }
      }
    }

    private RSACng GetRSACng(SilentMode silentMode)
    {
      var cngKey = GetCngKey(silentMode);

      return new RSACng(cngKey);
    }
  }
}

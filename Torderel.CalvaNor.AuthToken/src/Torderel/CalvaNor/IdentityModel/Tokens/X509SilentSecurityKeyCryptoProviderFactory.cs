/*
 * Supplies signature providers for X509SilentSecurityKey to the token library.
 * IsSupportedAlgorithm and Create apply the same argument rules: two arguments, the key and then a
 * bool that must be true. Where Create throws, IsSupportedAlgorithm returns false instead. Create
 * returns a new X509SilentSecurityKeySignatureProvider bound to the key and algorithm, and Release
 * disposes such instances.
 */
using System;
using Torderel.CalvaNor.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace Torderel.CalvaNor.IdentityModel.Tokens;

internal class X509SilentSecurityKeyCryptoProviderFactory : ICryptoProvider
{
    /// <summary>
    /// Recorded at construction; Create does not pass it to the providers it builds.
    /// </summary>
    public SilentMode SilentMode { get; private set; }

    public X509SilentSecurityKeyCryptoProviderFactory(SilentMode silentMode)
    {
        SilentMode = silentMode;
    }

    public object? Create(string algorithm, params object[] args)
    {
        // Arguments are positional: args[0] must be the key and args[1] the private-key-required
        // flag.
        if (args.Length != 2)
        {
            throw new ArgumentException($"{nameof(X509SilentSecurityKeyCryptoProviderFactory)}.Create: unexpected count of arguments. Expected <{2}> Actual <{args.Length}>");
        }

        if (args[0] is not X509SilentSecurityKey silentSecurityKey)
        {
            throw new ArgumentException($"{nameof(X509SilentSecurityKeyCryptoProviderFactory)}.Create: argument 1: unexpected argument type. Expected: <{nameof(X509SilentSecurityKey)}> Actual: <{args[0].GetType().FullName}>");
        }

        bool privateKeyRequired;
        if (args[1] is bool isRequired)
        {
            privateKeyRequired = isRequired;
        }
        else
        {
            throw new ArgumentException("X509SilentSecurityKeyCryptoProviderFactory.Create: argument 2: unexpected argument type. Expected: <bool> Actual: <" + args[1]?.GetType().FullName + ">");
        }

        // Only signing with a private key is served; a false flag means key wrap or key agreement
        // and is refused.
        if (!privateKeyRequired)
        {
            // 'false' will never occur, because KeyWrap and Key agreement are not supported (signing, verifying = true)
            throw new NotSupportedException($"{nameof(X509SilentSecurityKeyCryptoProviderFactory)}.Create: key wrapping and key agreement are not supported.");
        }

        return new X509SilentSecurityKeySignatureProvider(silentSecurityKey, algorithm);
    }

    /// <summary>
    /// Traced cases: (key, true) with an algorithm the signature provider accepts gives true. (key,
    /// false), a single argument, a non-bool second argument or another key type all give false.
    /// </summary>
    public bool IsSupportedAlgorithm(string algorithm, params object[] args)
    {
        switch (args.Length)
        {
            case 0:
                return false;
            case 1:
                // (privateKeyRequired == false) is not supported
                return false;
            case 2:
                if (args[0] is not X509SilentSecurityKey)
                {
                    return false;
                }

                bool privateKeyRequired;
                if (args[1] is bool isRequired)
                {
                    privateKeyRequired = isRequired;
                }
                else
                {
                    return false;
                }

                if (!privateKeyRequired)
                {
                    return false;
                }

                // The algorithm check is delegated to the signature provider, so both agree on the
                // supported set.
                if (!X509SilentSecurityKeySignatureProvider.IsAlgorithmSupported(algorithm))
                {
                    return false;
                }

                return true;
            default:
                return false;
        }
    }

    public void Release(object cryptoInstance)
    {
        // check for IDisposable and dispose them
        if (cryptoInstance is X509SilentSecurityKeySignatureProvider silentProvider)
        {
            silentProvider.Dispose();
        }

        if (cryptoInstance is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}

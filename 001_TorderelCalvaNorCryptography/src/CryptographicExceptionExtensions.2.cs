namespace Torderel.CalvaNor.Cryptography;

using System.Security.Cryptography;
using Torderel.CalvaNor.Cryptography.Native;

/// <summary>
/// Tests a CryptographicException's HResult against known CryptoAPI, NCrypt and smart card error
/// codes.
/// </summary>
public static class CryptographicExceptionExtensions
{
    /// <summary>
    /// Both "no card" and "no reader available" count as no smart card being present.
    /// </summary>
    public static bool SmartcardNotPresent(this CryptographicException e)
    {
        var exceptionFlags = (Define)e.HResult;
        if (exceptionFlags == Define.SCARD_E_NO_SMARTCARD || exceptionFlags == Define.SCARD_E_NO_READERS_AVAILABLE)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The PIN is incorrect.
    /// </summary>
    public static bool SmartcardPinIsWrong(this CryptographicException e)
    {
        // Matches only this single HResult; any other error returns false, even if it is also
        // about the PIN.
        if (e.HResult == unchecked((int)0x8010006B))
        {
            return true;
        }

        return false;
    }

    public static bool SmartcardNotAuthenticated(this CryptographicException e)
    {
        if (e.HResult == unchecked((int)0x8010006F))
        {
            return true;
        }

        return false;
    }

    public static bool SmartCardParameterIsInvalid(this CryptographicException e)
    {
        if (e.HResult == unchecked((int)0x80100004))
        {
            return true;
        }

        return false;
    }

    ///	The object cannot be found.
    public static bool ObjectNotFound(this CryptographicException e)
    {
        // Used as the soft-fail code while enumerating: a missing implementation flag or
        // certificate is not treated as an error.
        if (e.HResult == unchecked((int)0x80090011))
        {
            return true;
        }

        return false;
    }

    ///	The provider does not exist.
    public static bool ProviderDoesNotExist(this CryptographicException e)
    {
        if (e.HResult == unchecked((int)0x80090019))
        {
            return true;
        }

        return false;
    }

    ///	The key container could not be opened.
    public static bool KeyContainerCouldNotOpened(this CryptographicException e)
    {
        if (e.HResult == unchecked((int)0x80090016))
        {
            return true;
        }

        return false;
    }

    ///	Key does not exist.
    public static bool KeyDoesNotExist(this CryptographicException e)
    {
        if (e.HResult == unchecked((int)0x8009000D))
        {
            return true;
        }

        return false;
    }

    ///	Key type is not valid for use in the specified cryptographic provider.
    public static bool KeyHasBadType(this CryptographicException e)
    {
        if (e.HResult == unchecked((int)0x8009000A))
        {
            return true;
        }

        return false;
    }
}

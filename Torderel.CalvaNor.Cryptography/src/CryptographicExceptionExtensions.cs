using System.Security.Cryptography;

namespace Torderel.CalvaNor.Cryptography;

#pragma warning disable CS1591
/// <summary>
/// Tests a CryptographicException's HResult against known CryptoAPI, NCrypt and smart card error
/// codes.
/// Each helper compares only the exception's HResult, so wrapped or rethrown exceptions with a
/// different HResult never match.
/// </summary>
public static class CryptographicExceptionExtensions
{
  #region Methods

  /// <summary>
  /// Both "no card" and "no reader available" count as no smart card being present.
  /// </summary>
  public static bool SmartcardNotPresent(this CryptographicException e)
  {
    // The cast keeps the sign bit; the Define values must be the negative 32-bit forms of these
    // HRESULTs for the comparison to succeed.
    Native.Define code = (Native.Define)e.HResult;
    if (code == Native.Define.SCARD_E_NO_SMARTCARD ||
        code == Native.Define.SCARD_E_NO_READERS_AVAILABLE)
    {
      return true;
    }
    else
    {
      return false;
    }
  }

  /// <summary>
  /// The PIN is incorrect.
  /// </summary>
  public static bool SmartcardPinIsWrong(this CryptographicException e)
  {
    // falsche PIN eingegeben
    // Matches only this single HResult; any other error returns false, even if it is also
    // about the PIN.
    const int SCARD_W_WRONG_CHV = unchecked((int)Native.Define.SCARD_W_WRONG_CHV);

    // The constants are unchecked casts because HRESULTs with the high bit set exceed int.MaxValue
    // as uint values.
    return (e.HResult == SCARD_W_WRONG_CHV);
  }

  public static bool SmartcardNotAuthenticated(this CryptographicException e)
  {
    // Karte wurde nicht authentifiziert
    const int SCARD_W_CARD_NOT_AUTHENTICATED = unchecked((int)Native.Define.SCARD_W_CARD_NOT_AUTHENTICATED);
    return (e.HResult == SCARD_W_CARD_NOT_AUTHENTICATED);
  }

  public static bool SmartCardParameterIsInvalid(this CryptographicException e)
  {
    // ungültiger Parameter
    const int SCARD_E_INVALID_PARAMETER = unchecked((int)Native.Define.SCARD_E_INVALID_PARAMETER);
    return (e.HResult == SCARD_E_INVALID_PARAMETER);
  }

  /// <summary>
  /// Covers both the CNG and the certificate-store form of not found; callers use it to treat a
  /// missing optional property as absent.
  /// </summary>
  public static bool ObjectOrPropertyNotFound(this CryptographicException e)
  {
    Native.Define code = (Native.Define)e.HResult;
    if (code == Native.Define.NTE_NOT_FOUND ||
        code == Native.Define.CRYPT_E_NOT_FOUND)
    {
      return true;
    }
    else
    {
      return false;
    }
  }

  ///	The provider does not exist.
  public static bool ProviderDoesNotExist(this CryptographicException e)
  {
    // Provider wurde nicht gefunden
    const int NTE_KEYSET_NOT_DEF = unchecked((int)Native.Define.NTE_KEYSET_NOT_DEF);
    return (e.HResult == NTE_KEYSET_NOT_DEF);
  }

  ///	The key container could not be opened.
  public static bool KeyContainerCouldNotOpened(this CryptographicException e)
  {
    // Key Container wurde nicht gefunden
    const int NTE_BAD_KEYSET = unchecked((int)Native.Define.NTE_BAD_KEYSET);
    return (e.HResult == NTE_BAD_KEYSET);
  }

  ///	Key does not exist.
  public static bool KeyDoesNotExist(this CryptographicException e)
  {
    // Key Container mit der angegebenen Bezeichnung wurde nicht gefunden
    const int NTE_NO_KEY = unchecked((int)Native.Define.NTE_NO_KEY);
    return (e.HResult == NTE_NO_KEY);
  }

  ///	Key type is not valid for use in the specified cryptographic provider.
  public static bool KeyHasBadType(this CryptographicException e)
  {
    // falscher Typ
    const int NTE_BAD_TYPE = unchecked((int)Native.Define.NTE_BAD_TYPE);
    return (e.HResult == NTE_BAD_TYPE);
  }

  #endregion
}

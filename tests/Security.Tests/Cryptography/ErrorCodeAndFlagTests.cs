/*
 * Checks that the exception helpers recognise the smart-card and key error codes. It also checks
 * how SilentMode and the key context map to the flag sets of the Crypt and NCrypt helpers.
 */
using System.Security.Cryptography;
using Torderel.CalvaNor.Cryptography;
using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.Native.Advapi32;
using Torderel.CalvaNor.Cryptography.Native.NCryptApi;

namespace Security.Tests.Cryptography;

public class ErrorCodeAndFlagTests
{
    /// <summary>
    /// HRESULTs are written as unsigned hex; the unchecked cast keeps their bits as the negative
    /// int the exception constructor takes.
    /// </summary>
    private static CryptographicException Error(uint hResult) => new(unchecked((int)hResult));

    [Fact]
    public void SmartCardErrors_MatchTheCodesTheNativeCallsRaise()
    {
        // The PIN-reset paths throw and recognise these through Define.
        Assert.True(new CalvaNorCryptographicException(Define.SCARD_W_WRONG_CHV).SmartcardPinIsWrong());
        Assert.True(new CalvaNorCryptographicException(Define.SCARD_W_CARD_NOT_AUTHENTICATED).SmartcardNotAuthenticated());
        Assert.True(new CalvaNorCryptographicException(Define.SCARD_E_INVALID_PARAMETER).SmartCardParameterIsInvalid());
        // Other codes are not taken for these two conditions.
        Assert.False(Error(0x8010106B).SmartcardPinIsWrong());
        Assert.False(Error(0x8010106F).SmartcardNotAuthenticated());

        // Some of these helpers accept more than one code.
        Assert.True(Error(0x8010000C).SmartcardNotPresent());
        Assert.True(Error(0x8010002E).SmartcardNotPresent());
        Assert.True(Error(0x80090011).ObjectOrPropertyNotFound());
        Assert.True(Error(0x80092004).ObjectOrPropertyNotFound());
        Assert.True(Error(0x8009000D).KeyDoesNotExist());
        Assert.True(Error(0x8009000A).KeyHasBadType());
        Assert.False(Error(0x80090016).KeyDoesNotExist());
    }

    [Fact]
    public void SilentMode_OnlySilentAddsTheSilentFlags()
    {
        // Only Silent sets the silent flag, and the machine context adds the machine flag.
        Assert.Equal(AcquireContextFlags.CRYPT_SILENT | AcquireContextFlags.CRYPT_MACHINE_KEYSET,
            Crypt.GetAcquireContextFlags(SilentMode.Silent, CryptographicContext.Machine));
        // AllowSilent does not count as silent.
        Assert.Equal(AcquireContextFlags.None, Crypt.GetAcquireContextFlags(SilentMode.AllowSilent, CryptographicContext.User));

        Assert.Equal(OpenKeyFlags.NCRYPT_SILENT_FLAG | OpenKeyFlags.NCRYPT_MACHINE_KEY_FLAG,
            NCrypt.GetOpenKeyFlags(SilentMode.Silent, CryptographicContext.Machine));
        Assert.Equal(OpenKeyFlags.None, NCrypt.GetOpenKeyFlags(SilentMode.Default, CryptographicContext.User));
        // The storage provider flags take the silent flag but no machine flag, even for the
        // machine context.
        Assert.Equal(OpenStorageProviderFlags.NCRYPT_SILENT_FLAG,
            NCrypt.GetOpenStorageProviderFlags(SilentMode.Silent, CryptographicContext.Machine));
        Assert.Equal(OpenStorageProviderFlags.None, NCrypt.GetOpenStorageProviderFlags(SilentMode.Off, CryptographicContext.User));

        // A context value outside the defined ones is refused by both NCrypt helpers.
        Assert.Throws<ArgumentException>(() => NCrypt.GetOpenKeyFlags(SilentMode.On, (CryptographicContext)2));
        Assert.Throws<ArgumentException>(() => NCrypt.GetOpenStorageProviderFlags(SilentMode.On, (CryptographicContext)2));
    }
}

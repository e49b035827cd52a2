namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

/// <summary>
/// Status returned by the NCrypt calls (a signed HRESULT). Only the values the code compares with
/// are named; any other status is passed on as its raw number.
/// </summary>
internal enum SECURITY_STATUS : int
{
    ERROR_SUCCESS = 0,
    NTE_NO_MORE_ITEMS = unchecked((int)0x8009002A),
}

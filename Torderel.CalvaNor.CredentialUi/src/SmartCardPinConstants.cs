/*
 * Length limits: a PIN from 6 to 16, transport PIN and PUK exactly 8.
 */
#nullable enable
namespace Torderel.CalvaNor.CredentialUi;

internal static class SmartCardPinConstants
{
    public const int PinLenMin = 6;
    public const int PinLenMax = 16;
    public const int TransportPinLen = 8;
    public const int PukLen = 8;
}

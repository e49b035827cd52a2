/*
 * Unknown is the zero value, so an unset type reads as Unknown.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public enum TransactionType
    {
        Unknown,
        Confirmation,
        Ebics,
        Konto
    }
}

/*
 * Unknown is the zero value and so the default state.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public enum TransactionState
    {
        Unknown,
        Active,
        Posted,
        Expired
    }
}

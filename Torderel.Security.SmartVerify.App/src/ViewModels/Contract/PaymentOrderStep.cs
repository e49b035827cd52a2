/*
 * Stages of a payment order; Undefined, the zero value, is the default.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public enum PaymentOrderStep
    {
        Undefined,
        Confirmation,
        Ebics,
        Released,
        Rejected,
        Expired,
        Konto
    }
}

/*
 * Undefined is the default zero value; the last three are failure states.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public enum OverviewMode
    {
        Undefined,
        Transition,
        Overview,
        ConnectionFailure,
        ServerFailure,
        SystemTimeFailure,
    }
}

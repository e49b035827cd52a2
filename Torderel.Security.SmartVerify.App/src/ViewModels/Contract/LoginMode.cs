/*
 * Undefined is the zero and default value; two members report settings-file failures.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public enum LoginMode
    {
        Undefined,
        NoSmartCard,
        NoKeypad,
        Keypad,
        UserSettingsParseFailure,
        UserSettingsAccessRightsFailure
    }
}

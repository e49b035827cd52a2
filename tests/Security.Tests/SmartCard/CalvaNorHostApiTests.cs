/*
 * Feeds single window messages to CalvaNorHostApi.WndProc and collects the KeyboardModeChanged and
 * SmartCardStateChanged events it raises. Each row gives the message, its two parameters, whether
 * it must be marked handled, and the one keyboard mode and card state expected.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.Security.SmartVerify.SmartCard;
using Torderel.Security.SmartVerify.SmartCard.Contract;

namespace Security.Tests.SmartCard;

public class CalvaNorHostApiTests
{
    // Window messages of the native helper: WM_USER (0x400) + 0xDF card events, + 0xE1 current card
    // state, + 0xE4 reader events, + 0xE6 current reader state, + 0x7E goodbye.
    [Theory]
    [InlineData(0x4DF, 1, 1, true, "ExternalPin", "Inserted")]
    [InlineData(0x4DF, 1, 0, true, "InternalPin", "Inserted")]
    [InlineData(0x4E1, 3, 0, true, "InternalPin", "Changed")]
    [InlineData(0x4DF, 2, 0, true, "StateUnknown", "Removed")]
    [InlineData(0x4E4, 1, 0, false, "ExternalPin", null)]
    [InlineData(0x4E6, 2, 0, false, "InternalPin", null)]
    [InlineData(0x47E, 0, 0, true, "StateUnknown", "Terminated")]
    [InlineData(0x400, 1, 1, false, null, null)]
    public void WndProc_TurnsHelperMessagesIntoCardAndKeyboardStates(int msg, int wParam, int lParam, bool handled,
        string? keyboardMode, string? cardState)
    {
        using var api = new CalvaNorHostApi(NullLogger<CalvaNorHostApi>.Instance);
        var modes = new List<KeyboardMode>();
        var states = new List<SmartCardState>();
        api.KeyboardModeChanged += (_, mode) => modes.Add(mode);
        api.SmartCardStateChanged += (_, state) => states.Add(state);
        var wasHandled = false;

        // WndProc returns 0 in every row; whether the message was consumed is reported only
        // through the ref flag.
        Assert.Equal(0, api.WndProc(0, msg, wParam, lParam, ref wasHandled));

        Assert.Equal(handled, wasHandled);
        // A null column means no event at all, otherwise exactly one. For example, 0x4E4 with
        // wParam 1 raises ExternalPin and no card state, and is not marked handled. The bare 0x400
        // raises nothing.
        Assert.Equal(keyboardMode == null ? [] : new[] { Enum.Parse<KeyboardMode>(keyboardMode) }, modes);
        Assert.Equal(cardState == null ? [] : new[] { Enum.Parse<SmartCardState>(cardState) }, states);
    }
}

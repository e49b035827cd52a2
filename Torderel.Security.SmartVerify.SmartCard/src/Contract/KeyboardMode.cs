namespace Torderel.Security.SmartVerify.SmartCard.Contract;

/// <summary>
/// Represents the mode of the keyboard.
/// </summary>
public enum KeyboardMode
{
    /// <summary>
    /// Unknown state indicating an unrecognized keyboard mode.
    /// </summary>
    StateUnknown,
    
    /// <summary>
    /// Internal PIN mode: PIN entered on SmartCard readers keypad.
    /// </summary>
    InternalPin,
    
    /// <summary>
    /// External PIN mode: PIN will be entered outside of reader, through PC keyboard or on screen keyboard.
    /// </summary>
    ExternalPin
}

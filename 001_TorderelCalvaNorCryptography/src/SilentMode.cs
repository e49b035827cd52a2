namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// Enum for activation of dialogs
    /// </summary>
    public enum SilentMode
    {
        /// <summary>
        /// error is thrown when a UI dialog appears
        /// </summary>
        Off = 0,

        /// <summary>
        /// dialogs are suppressed
        /// </summary>
        On = 1
    }
}

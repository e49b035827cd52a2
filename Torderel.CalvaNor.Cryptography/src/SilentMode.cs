namespace Torderel.CalvaNor.Cryptography
{
    /// <summary>
    /// Enum for activation of dialogs
    /// </summary>
    /// <remarks>
    /// Only On adds NCRYPT_SILENT_FLAG; any other value behaves as Off.
    /// </remarks>
    public enum SilentMode
    {
        /// <summary>
        /// error is thrown when a UI dialog appears
        /// </summary>
        Off = 0,

        /// <summary>
        /// same as <see cref="On"/>: dialogs are suppressed
        /// </summary>
        Silent = On,

        /// <summary>
        /// same as <see cref="Off"/>: the provider may show its dialogs
        /// </summary>
        Default = Off,

        /// <summary>
        /// same as <see cref="Off"/>: the provider may prompt, e.g. on a PIN pad reader
        /// </summary>
        AllowSilent = Off,

        /// <summary>
        /// dialogs are suppressed
        /// </summary>
        On = 1
    }
}

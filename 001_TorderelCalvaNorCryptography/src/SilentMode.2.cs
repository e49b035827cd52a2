namespace Torderel.CalvaNor.Cryptography;

/// <summary>
/// Only On adds NCRYPT_SILENT_FLAG; any other value behaves as Off.
/// </summary>
public enum SilentMode : int {
    Off = 0,
    On = 1,
}

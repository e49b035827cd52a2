namespace Torderel.CalvaNor.Info;

/// <summary>
/// Language of an installation.
/// </summary>
public enum Localization
{
    DE_DE
}

/// <summary>
/// Facts of this installation: the standard German TORDEREL one.
/// </summary>
public static class InstallationInfo
{
    /// <summary>
    /// <c>true</c> in an installation for an external tool that must show nothing of TORDEREL.
    /// </summary>
    public static bool Whitelabeled => false;

    public static Localization Localization => Localization.DE_DE;
}

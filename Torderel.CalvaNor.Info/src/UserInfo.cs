namespace Torderel.CalvaNor.Info;

public static class UserInfo
{
    /// <summary>
    /// Returns the folder of the given component under the user's roaming application data
    /// (%APPDATA%\TORDEREL\KONFIG\...), which roams across machines and is shared by the TORDEREL apps.
    /// </summary>
    /// <param name="componentId">Component whose folder is wanted.</param>
    /// <param name="create"><c>true</c> creates the folder when it does not exist yet, so files can be
    /// copied into it at once.</param>
    public static string GetTorderelConfigurationDir(TorderelComponentId componentId, bool create)
    {
        var folder = componentId switch
        {
            // The same folder the component's settings were kept in before.
            TorderelComponentId.CalvaNorCompactClient => "CalvaNorCompact",
            _ => throw new ArgumentOutOfRangeException(nameof(componentId), componentId, null)
        };
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORDEREL", "KONFIG", folder);
        if (create)
        {
            Directory.CreateDirectory(dir);
        }
        return dir;
    }
}

namespace Torderel.CalvaNor.Info;

/// <summary>
/// TORDEREL components that keep their own configuration folder.
/// </summary>
public enum TorderelComponentId
{
    CalvaNorCompactClient
}

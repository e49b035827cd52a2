namespace Torderel.CalvaNor.Host;

/// <summary>
/// Hosted plugin service parameter class.
/// </summary>
internal class ServiceConfig
{
    /// <summary>
    /// If true activate service.
    /// </summary>
    public bool Enabled { get; set; }
}

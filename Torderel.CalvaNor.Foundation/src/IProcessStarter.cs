using System.Diagnostics;

namespace Torderel.CalvaNor.Foundation;

/// <summary>
/// Abstraction so process starts can be replaced, for example in tests.
/// </summary>
public interface IProcessStarter
{
    /// <summary>
    /// Starts a process.
    /// </summary>
    /// <param name="info">The start information of the process.</param>
    void Start(ProcessStartInfo info);
}

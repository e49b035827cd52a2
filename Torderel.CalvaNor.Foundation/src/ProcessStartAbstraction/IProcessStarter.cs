using System.Diagnostics;

namespace Torderel.CalvaNor.Foundation.ProcessStartAbstraction;

/// <summary>
/// Provides functionality to start processes.
/// </summary>
public interface IProcessStarter
{
    /// <summary>
    /// Starts a process.
    /// </summary>
    void Start(ProcessStartInfo info);
}

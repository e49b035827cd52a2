/*
 * Implements IProcessStarter by handing the start info to Process.Start and discarding the
 * returned Process.
 */
using System.Diagnostics;

namespace Torderel.CalvaNor.Foundation.ProcessStartAbstraction;

public class DefaultProcessStarter : IProcessStarter
{
  public void Start(ProcessStartInfo info)
  {
    Process.Start(info);
  }
}

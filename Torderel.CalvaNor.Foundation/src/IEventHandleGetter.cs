/*
 * Contract for looking up a named event wait handle by name.
 */
using System.Threading;

namespace Torderel.CalvaNor.Foundation;

public interface IEventHandleGetter
{
    EventWaitHandle TryGet(string name);
}

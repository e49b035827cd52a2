/*
 * Default buffer size and access scope shared by the pipe server and its factory.
 */
using Torderel.CalvaNor.NamedPipe;

namespace Torderel.CalvaNor.JsonRpc;

public static class Constants
{
    public const int DefaultBufferSize = 2048;
    public const InterProcessAccess DefaultInterProcessAccess = InterProcessAccess.ThisSession;
}

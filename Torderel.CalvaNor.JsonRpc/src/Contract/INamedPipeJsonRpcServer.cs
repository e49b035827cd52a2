/*
 * Contract for a server whose single method runs its listening loop.
 */
using System.Threading.Tasks;

namespace Torderel.CalvaNor.JsonRpc.Contract;

public interface INamedPipeJsonRpcServer<T>
{
    Task ListenToStreamAsync();
}

/*
 * Contract for building a named-pipe JSON-RPC server for a target type T. It returns the concrete
 * server class, and buffer size and access default to the values in Constants.
 */
using System;
using System.Threading;

using Torderel.CalvaNor.NamedPipe;

using Microsoft.Extensions.Logging;

using IServiceProvider = System.IServiceProvider;

namespace Torderel.CalvaNor.JsonRpc.Contract;

public interface INamedPipeJsonRpcServerFactory
{
    NamedPipeJsonRpcServer<T> Get<T>(IServiceProvider services, ILogger logger, string pipeName, CancellationToken token, int bufferSize = Constants.DefaultBufferSize, InterProcessAccess interProcessAccess = Constants.DefaultInterProcessAccess) where T : IDisposable;
}

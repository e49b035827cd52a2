/*
 * Creates NamedPipeJsonRpcServer instances by passing every argument straight to its constructor.
 * Each call returns a new server, and an omitted buffer size or access scope takes the same
 * Constants defaults.
 */
using System;
using System.Threading;

using Torderel.CalvaNor.JsonRpc.Contract;
using Torderel.CalvaNor.NamedPipe;

using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.JsonRpc;

public class NamedPipeJsonRpcServerFactory : INamedPipeJsonRpcServerFactory
{
    public NamedPipeJsonRpcServer<T> Get<T>(IServiceProvider services, ILogger logger, string pipeName, CancellationToken token, int bufferSize = Constants.DefaultBufferSize, InterProcessAccess interProcessAccess = Constants.DefaultInterProcessAccess) where T : IDisposable => new(services, logger, pipeName, token, bufferSize, interProcessAccess);
}

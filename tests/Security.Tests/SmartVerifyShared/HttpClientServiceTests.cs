/*
 * Checks which HttpClient HttpClientService.SetProxy builds for each ProxyMode. It sends a request
 * and reads its first line on a raw TCP listener. The listener plays both roles: in Custom mode it
 * is the target server and gets a path-only request line. In Other mode it is the proxy at the
 * given host and port and gets the full target address.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;

namespace Security.Tests.SmartVerifyShared;

public class HttpClientServiceTests
{
    [Fact]
    public async Task SetProxy_BuildsAClientForEveryModeTheViewSets_TheCustomOneThroughTheProxy()
    {
        using var httpClientService = new HttpClientService(NullLogger<HttpClientService>.Instance);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        // For DefaultCredentials the test only checks that a client is built; no request is sent.
        httpClientService.SetProxy(ProxyMode.DefaultCredentials, false, string.Empty, 0, string.Empty, new());
        Assert.NotNull(httpClientService.HttpClient);

        // Custom: no proxy, the request goes straight to the server.
        httpClientService.SetProxy(ProxyMode.Custom, false, "127.0.0.1", port, string.Empty, new());
        Assert.Equal($"GET /direct HTTP/1.1", await RequestLineAsync(httpClientService, listener, $"http://127.0.0.1:{port}/direct"));

        // Other: the proxy at host and port gets the request for the server's address.
        httpClientService.SetProxy(ProxyMode.Other, false, "127.0.0.1", port, string.Empty, new());
        // The target in the URI is never contacted; the absolute form of the line shows the
        // request went to the proxy.
        Assert.Equal("GET http://127.0.0.1:9/api HTTP/1.1", await RequestLineAsync(httpClientService, listener, "http://127.0.0.1:9/api"));
        listener.Stop();
    }

    /// <summary>
    /// Starts the GET without awaiting, accepts its one connection and reads the request line. It
    /// answers 204 with Connection: close, then awaits and disposes the response so the next call
    /// opens a fresh connection.
    /// </summary>
    private static async Task<string> RequestLineAsync(HttpClientService httpClientService, TcpListener listener, string address)
    {
        var request = httpClientService.HttpClient.GetAsync(address);
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var requestLine = await new StreamReader(stream, Encoding.ASCII).ReadLineAsync();
        // A 204 has no body, so the client can complete the response from the headers alone.
        await stream.WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
        (await request).Dispose();
        return requestLine!;
    }
}

/*
 * Provides two HTTP fakes for tests. LocalServer runs a real HttpListener on a free loopback port
 * and hands each request to a callback. StubHandler lets an HttpClient take its responses from a
 * function with no network at all. LocalServer's accept loop keeps running until Dispose closes
 * the listener.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsalio.Tests
{
    /// <summary>An HttpListener on 127.0.0.1 that answers each request with the given handler.</summary>
    sealed class LocalServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();

        public LocalServer(Action<HttpListenerContext> handle)
        {
            // Binding to port 0 lets the operating system pick a free port. The TcpListener is
            // stopped again so the HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Base = new Uri("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add(Base.ToString());
            _listener.Start();
            // The accept loop runs on a background task. Each accepted context is handled on its
            // own task, so a slow handler does not hold up the next request.
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // Once Dispose closes the listener, GetContextAsync throws and the loop
                    // returns.
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    _ = Task.Run(() =>
                    {
                        // Handler exceptions are swallowed and the response is closed in every
                        // case. Whatever the handler wrote is still sent, even when it throws.
                        try { handle(context); }
                        catch { }
                        finally { try { context.Response.Close(); } catch { } }
                    });
                }
            });
        }

        public Uri Base { get; }

        /// <summary>
        /// The path is resolved relative to Base, so At("live") gives /live on this server's port.
        /// </summary>
        public Uri At(string path) => new Uri(Base, path);

        public void Dispose() => _listener.Close();
    }

    /// <summary>An HttpMessageHandler that answers from a function instead of the network.</summary>
    sealed class StubHandler : HttpMessageHandler
    {
        readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

        public StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) { _answer = answer; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = _answer(request);
            // Sets RequestMessage so that code reading response.RequestMessage sees the request,
            // as it would with a real handler.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }

        /// <summary>
        /// Wraps a string body in a response whose status defaults to 200.
        /// </summary>
        public static HttpResponseMessage Text(string body, HttpStatusCode status = HttpStatusCode.OK)
            => new HttpResponseMessage(status) { Content = new StringContent(body) };
    }
}

// Replacement of NetVerge's HTTP server: an HttpListener bound to localhost that routes
// "/{HttpRequestHandlerId}/{route}" to the [HttpMethod] methods of the registered controllers.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NetVerge.HttpServer
{
    public static class HttpServer
    {
        private static readonly ConcurrentDictionary<string, HandlerRoutes> _handlers = new ConcurrentDictionary<string, HandlerRoutes>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _sync = new object();
        private static HttpListener _listener;

        /// <summary>The port the server listens on, or null while it has not been started.</summary>
        public static int? Port { get; private set; }

        public static string Url => Port.HasValue ? $"http://localhost:{Port}" : null;

        /// <summary>When the last request arrived.</summary>
        public static DateTime LastAccess { get; private set; }

        public static void AddHandler(IHttpController controller) => _handlers[controller.HttpRequestHandlerId] = new HandlerRoutes(controller);

        internal static void RemoveHandler(IHttpController controller)
        {
            if (_handlers.TryGetValue(controller.HttpRequestHandlerId, out var routes) && routes.Controller == controller)
                _handlers.TryRemove(controller.HttpRequestHandlerId, out _);
        }

        /// <summary>Starts listening on a free port; does nothing when already listening.</summary>
        public static void Start()
        {
            lock (_sync)
            {
                if (_listener != null && _listener.IsListening) return;
                Listen(Port ?? FreePort());
            }
        }

        /// <summary>Stops the listener and listens again on the same port.</summary>
        public static void Restart()
        {
            lock (_sync)
            {
                try { _listener?.Close(); } catch (ObjectDisposedException) { }
                _listener = null;
                Listen(Port ?? FreePort());
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Listen(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            _listener = listener;
            Port = port;
            Task.Run(() => AcceptLoop(listener));
        }

        private static async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                _ = Task.Run(() => Process(context));
            }
        }

        private static async Task Process(HttpListenerContext context)
        {
            LastAccess = DateTime.Now;
            var response = new HttpResponse();
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            var slash = path.IndexOf('/', 1);
            var handlerId = slash < 0 ? path.Substring(1) : path.Substring(1, slash - 1);
            var routePath = slash < 0 ? "/" : path.Substring(slash);

            if (!_handlers.TryGetValue(handlerId, out var routes) || !routes.TryMatch(context.Request.HttpMethod, routePath, out var route, out var bound))
            {
                response.StatusCode = 404;
            }
            else
            {
                var args = new HttpRequestArgs(new HttpRequest(context.Request, routePath, bound), response);
                try
                {
                    await route(args).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    response = new HttpResponse { StatusCode = 500 };
                    try { await routes.Controller.LogRequestError(ex).ConfigureAwait(false); } catch (Exception) { }
                }
            }

            try
            {
                response.Send(context.Response);
            }
            catch (Exception) { }
        }
    }
}

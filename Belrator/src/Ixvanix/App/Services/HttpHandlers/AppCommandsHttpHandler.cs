using NetVerge.HttpServer;
using System.Threading.Tasks;

namespace Ixvanix.App.Services.HttpHandlers;

/// <summary>
/// App-level routes under "/app". GET /ping answers exactly "OK"; HttpServerStartup reads that
/// answer to decide whether the server is alive.
/// </summary>
internal class AppCommandsHttpHandler : IHttpController
{
    public string HttpRequestHandlerId => "app";

    public Task LogRequestError(System.Exception exception)
    {
        ErrorLogger.LogFatal("App commands", exception);
        return Task.CompletedTask;
    }

    [HttpMethod("GET", "/ping")]
    public Task Ping(HttpRequestArgs args)
    {
        args.Response.WriteString("OK", "text/plain; charset=utf-8");
        return Task.CompletedTask;
    }
}

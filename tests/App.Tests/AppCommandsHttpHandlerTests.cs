/*
 * Registers the app-commands handler on the shared NetVerge server, starts the server, and checks
 * that a GET to /app/ping returns the body OK and nothing more.
 */
using System.Threading.Tasks;
using Ixvanix.App.Services.HttpHandlers;
using NetVerge.HttpServer;
using Xunit;

public class AppCommandsHttpHandlerTests
{
    [Fact]
    public async Task PingAnswersExactlyOk()
    {
        HttpServer.AddHandler(new AppCommandsHttpHandler());
        HttpServer.Start();

        using (var client = new NetVerge.HttpClient($"http://localhost:{HttpServer.Port}/app/ping", "GET"))
        {
            await client.GetResponseAsync(true);
            Assert.Equal("OK", client.ResponseText);
        }
    }
}

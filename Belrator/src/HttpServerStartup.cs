/*
 * Starts the local HTTP server, confirms it answers a ping, and registers a liveness check that
 * can restart it. A static completion source holds the startup result. The check waits on that
 * result and rethrows a startup failure.
 */
using System;
using System.Threading.Tasks;
using Ixvanix.App.Services.HttpHandlers;
using Ixvanix.Common.Misc;
using Polly;
using Polly.Retry;
using Server = NetVerge.HttpServer.HttpServer;
using Client = NetVerge.HttpClient;

public static class HttpServerStartup
{
	private static readonly TaskCompletionSource<bool> _taskCompletionSource = new TaskCompletionSource<bool>();
	/// <summary>
	/// Each guarded operation gets one try plus up to three retries, 500 ms apart.
	/// </summary>
	private static readonly AsyncRetryPolicy _retryPolicy = Policy.Handle<Exception>().WaitAndRetryAsync(3, attempt => TimeSpan.FromMilliseconds(500));

	private static async Task ForceRestartHttpServer()
	{
		if (_taskCompletionSource.Task.IsCompleted && _taskCompletionSource.Task.IsFaulted) await _taskCompletionSource.Task;

		if (!_taskCompletionSource.Task.IsCompleted) await _taskCompletionSource.Task;

		// The check runs only after 30 seconds without server access. Within each attempt, a
		// failed ping triggers a restart and a second ping, and if that ping fails the attempt is
		// retried.
		if ((DateTime.Now - Server.LastAccess).TotalSeconds > 30) await _retryPolicy.ExecuteAsync(async () =>
		{
			bool pingFailed = false;

			try
			{
				await EnsureHttpServerAliveInternal();
			}
			catch
			{
				pingFailed = true;
			}

			if (pingFailed)
			{
				Server.Restart();

				await Task.Delay(500);

				await EnsureHttpServerAliveInternal();
			}
		});
	}

	public static async Task InitializeAsync()
	{
		Global.EnsureHttpServerAlive = ForceRestartHttpServer;

		Server.AddHandler(new AppCommandsHttpHandler());

		Server.AddHandler(new McpHttpController());

		AutomationTools.RegisterResolver();

		try
		{
			await _retryPolicy.ExecuteAsync(async () =>
			{
				Server.Start();

				await Task.Delay(100);

				await EnsureHttpServerAliveInternal();
			});

			_taskCompletionSource.SetResult(true);

			McpBridgeHelper.WriteDiscovery();
		}
		catch (Exception ex)
		{
			// The exception is stored so that waiting or later liveness checks rethrow it.
			_taskCompletionSource.SetException(ex);

			throw;
		}
	}

	private static async Task EnsureHttpServerAliveInternal()
	{
		using var client = new Client(string.Format("http://localhost:{0}/app/ping", Server.Port), "GET");

		await client.GetResponseAsync(true);

		// Any reply other than exactly "OK" throws, so the retry policy treats it as a failure.
		if (client.ResponseText != "OK") throw new Exception("Ping failed: unexpected response");
	}
}

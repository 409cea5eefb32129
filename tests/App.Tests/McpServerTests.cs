/*
 * Runs the app's McpHttpController on the shared NetVerge server over a hand-built Autofac
 * container with real settings, storage, requests and the notes module, then drives it over HTTP
 * and through the tool catalogue. The constructor installs the container in ContainerService's
 * private static field, enables MCP and writes, and starts the server; Dispose removes the
 * container and deletes the data folder. Tests cover the token check, the discovery and
 * tools-cache files, note tools, and the WRITE_DISABLED, LOCKED and MCP_DISABLED refusals.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Ixvanix.App.Services.HttpHandlers;
using Ixvanix.Common;
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Settings;
using Ixvanix.Requests;
using Ixvanix.Requests.Requests;
using Mcp.Bridge;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetVerge.HttpServer;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Gives version 9.9.9 and the given data folder to whatever resolves IAppInfoService;
/// McpLauncherTests uses it too.
/// </summary>
internal sealed class TestAppInfo : IAppInfoService
{
    public TestAppInfo(string dataDir) => DataDir = dataDir;
    public string Version => "9.9.9";
    public string DataDir { get; }
}

/// <summary>
/// The real McpHttpController on the NetVerge server over the real notes module. Mono lacks PresentationFramework, which
/// McpBridge.RunOnDispatcherAsync (every tool call of /rpc and the REST routes, through EmbeddedToolSet; read, write,
/// append), NotesPageViewModel (status) and McpToolCatalog's cached-lambda class (list, search) need: over HTTP only what
/// runs before any tool is tested, and the tools through McpToolCatalog.DispatchToolAsync, which both routes serve.
/// </summary>
public sealed class McpServerTests : IDisposable
{
    /// <summary>
    /// ContainerService keeps its container in a private static field; both test classes write it
    /// through this handle.
    /// </summary>
    internal static readonly FieldInfo ContainerField = typeof(ContainerService).GetField("_container", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// A new folder per test instance, so one test's discovery and cache files never meet
    /// another's.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "mcp-server-" + Guid.NewGuid().ToString("N"));
    private readonly IContainer _container;
    private readonly HttpClient _http = new HttpClient();

    public McpServerTests()
    {
        // What ContainerService.Initialize registers, built by hand: it calls GetExportedTypes on Belrator, which throws on Mono.
        var builder = new ContainerBuilder();
        new ContainerRegistration().Register(builder);
        // Every ILogger<T> resolves to one shared NullLogger, so logging does nothing.
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.RegisterInstance(new TestAppInfo(_dataDir)).As<IAppInfoService>();
        // The LiteDB-backed service is registered only by name; callers get the cached service,
        // whose storageKey parameter names that inner registration.
        builder.RegisterType<StorageService>().Named<IStorageService>("liteDbStorage").SingleInstance();
        builder.RegisterType<CachedStorageService>().As<IStorageService>().SingleInstance().WithParameter("storageKey", "liteDbStorage");
        builder.RegisterModule<RequestsServiceModule>();
        // The notes module from where Belrator's build lays it out (tests/App.Tests/bin/<config>/net48 -> Belrator/bin/<config>/net48).
        var baseDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        // Five parents up from bin/<config>/net48 is the folder holding tests, so with Debug this
        // loads Belrator/bin/Debug/net48/Modules/Services/Ixvanix.Notes/Ixvanix.Notes.dll; the
        // trim keeps a trailing separator from emptying the last folder name.
        var notes = Assembly.LoadFrom(Path.Combine(baseDir.Parent.Parent.Parent.Parent.Parent.FullName, "Belrator", "bin", baseDir.Parent.Name,
            baseDir.Name, "Modules", "Services", "Ixvanix.Notes", "Ixvanix.Notes.dll"));
        ((IServicesRegistration)Activator.CreateInstance(notes.GetType("Ixvanix.Notes.ContainerRegistration"))).Register(builder);
        foreach (var assembly in new[] { typeof(ISettingService).Assembly, typeof(RequestsServiceModule).Assembly, notes })
            builder.RegisterMediatorHandlers(assembly);
        // Private static registrations of ContainerService, invoked by reflection as Initialize
        // would run them.
        foreach (var name in new[] { "RegisterScheduler", "RegisterMediator" })
            typeof(ContainerService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { builder });
        _container = builder.Build();
        // From here code that goes through ContainerService gets this container, which is why
        // Dispose clears it.
        ContainerField.SetValue(null, _container);
        // Notes in the main database take their Id property as key.
        _container.Resolve<IStorageService>().GetDatabase("main").ConfigureEntityId<NoteItem, string>(x => x.Id);
        Mcp.Enabled = true;
        Mcp.WriteEnabled = true;

        HttpServer.AddHandler(new McpHttpController());
        HttpServer.Start();
    }

    public void Dispose()
    {
        // Clears the static field before disposing the container; an IOException while deleting
        // the folder is ignored.
        ContainerField.SetValue(null, null);
        _container.Dispose();
        _http.Dispose();
        try { Directory.Delete(_dataDir, true); } catch (IOException) { }
    }

    private SettingsMcp Mcp => _container.Resolve<ISettingService>().GetSettings<SettingsMcp>();

    private INoteEncryptionRequestsService Vault => _container.Resolve<INoteEncryptionRequestsService>();

    /// <summary>
    /// Sends to /mcp plus the route; a null body sends no content and a null token no X-Token
    /// header. The body is read whatever the status code.
    /// </summary>
    private async Task<string> Send(string method, string route, string body, string token)
    {
        using (var request = new HttpRequestMessage(new HttpMethod(method), HttpServer.Url + "/mcp" + route))
        {
            if (body != null) request.Content = new StringContent(body);
            if (token != null) request.Headers.Add("X-Token", token);
            using (var response = await _http.SendAsync(request))
                return await response.Content.ReadAsStringAsync();
        }
    }

    // The catalogue that both /rpc and the REST routes run on the UI dispatcher.
    private static Task<JObject> Tool(string name, JObject arguments = null) => McpToolCatalog.DispatchToolAsync(name, arguments ?? new JObject());

    /// <summary>
    /// Without a token argument it uses the token current at the time of the call.
    /// </summary>
    private async Task<JObject> Rpc(string message, string token = null) => JObject.Parse(await Send("POST", "/rpc", message, token ?? McpBridgeHelper.GetToken()));

    [Fact]
    public async Task RpcAnswersInitializeAndToolsListOnlyForTheToken()
    {
        var init = await Rpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\"}}");
        Assert.Equal("2024-11-05", (string)init["result"]["protocolVersion"]);
        Assert.Equal("belrator", (string)init["result"]["serverInfo"]["name"]);
        Assert.Equal("9.9.9", (string)init["result"]["serverInfo"]["version"]);
        // belrator_unlock is listed only once the marker file exists, as the discovery test shows.
        var tools = (await Rpc("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}"))["result"]["tools"].Select(t => (string)t["name"]).ToList();
        Assert.Contains("belrator_status", tools);
        Assert.Contains("belrator_write_note", tools);
        Assert.DoesNotContain("belrator_unlock", tools);
        // A notification gets an empty body, no JSON-RPC answer.
        Assert.Equal(string.Empty, await Send("POST", "/rpc", "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", McpBridgeHelper.GetToken()));

        // Without the token, or with another, neither the RPC nor a REST route runs.
        Assert.Equal("UNAUTHORIZED", (string)JObject.Parse(await Send("POST", "/rpc", "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"ping\"}", null))["error"]);
        // A wrong token is refused like a missing one; the empty note list below shows the REST
        // create never ran.
        Assert.Equal("UNAUTHORIZED", (string)(await Rpc("{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"ping\"}", "not-the-token"))["error"]);
        Assert.Equal("UNAUTHORIZED", (string)JObject.Parse(await Send("POST", "/notes/create", "{\"name\":\"Sneaky\"}", "not-the-token"))["error"]);
        Assert.Empty(await _container.Resolve<INotesRequestsService>().GetAll());
    }

    [Fact]
    public async Task NotesToolsCreateRenameAndStar()
    {
        var created = await Tool("belrator_create_note", new JObject { ["name"] = "Plan", ["category"] = "Work" });
        Assert.True((bool)created["ok"]);
        // The create result reports opened false, and without a name the tool answers
        // INVALID_ARGUMENT.
        Assert.False((bool)created["opened"]);
        var id = (string)created["id"];
        Assert.Equal("INVALID_ARGUMENT", (string)(await Tool("belrator_create_note", new JObject()))["error"]);

        // Renaming without a category keeps the note's one.
        var renamed = await Tool("belrator_rename_note", new JObject { ["id"] = id, ["name"] = "Plan B" });
        Assert.Equal("Work", (string)renamed["category"]);
        Assert.Equal("NOT_FOUND", (string)(await Tool("belrator_rename_note", new JObject { ["id"] = "nope", ["name"] = "X" }))["error"]);

        // Starring sets the flag: a second star changes nothing.
        Assert.True((bool)(await Tool("belrator_star_note", new JObject { ["id"] = id }))["changed"]);
        // starred true on an already starred note reports changed false.
        Assert.False((bool)(await Tool("belrator_star_note", new JObject { ["id"] = id, ["starred"] = true }))["changed"]);
        var note = (await _container.Resolve<INotesRequestsService>().GetAll()).Single(n => n.Id == id);
        Assert.Equal(("Plan B", "Work", true), (note.Name, note.Category, note.IsStarred));
        // With encryption never set up, belrator_lock answers ENCRYPTION_OFF.
        Assert.Equal("ENCRYPTION_OFF", (string)(await Tool("belrator_lock"))["error"]);
    }

    [Fact]
    public async Task DiscoveryHoldsPortUrlAndTokenAndRenewingRefusesTheOldToken()
    {
        // The file in this test's data folder holds the server's port and URL, handler id mcp, the
        // token, and unlockTool false.
        McpBridgeHelper.WriteDiscovery();
        var discovery = new BridgeDiscovery(McpBridge.McpHost);
        var file = JObject.Parse(File.ReadAllText(discovery.DiscoveryFilePath));
        Assert.StartsWith(_dataDir, discovery.DiscoveryFilePath);
        Assert.Equal(HttpServer.Port, (int)file["port"]);
        Assert.Equal(HttpServer.Url, (string)file["url"]);
        Assert.Equal("mcp", (string)file["handlerId"]);
        Assert.False((bool)file["unlockTool"]);
        var old = (string)file["token"];
        Assert.NotNull((await Rpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}", old))["result"]);
        Assert.Contains(JObject.Parse(File.ReadAllText(discovery.ToolsCachePath))["tools"], t => (string)t["name"] == "belrator_read_note");

        // Renewing writes a new token to the file; from then on the old one is refused.
        McpBridgeHelper.RenewToken();
        var renewed = (string)JObject.Parse(File.ReadAllText(discovery.DiscoveryFilePath))["token"];
        Assert.NotEqual(old, renewed);
        Assert.Equal("UNAUTHORIZED", (string)(await Rpc("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"ping\"}", old))["error"]);
        Assert.NotNull((await Rpc("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"ping\"}", renewed))["result"]);

        // The marker file in the data folder allows the unlock tool.
        File.WriteAllText(Path.Combine(_dataDir, "mcp-allow-unlock"), string.Empty);
        McpBridgeHelper.WriteDiscovery();
        Assert.True((bool)JObject.Parse(File.ReadAllText(discovery.DiscoveryFilePath))["unlockTool"]);
        Assert.Contains(JObject.Parse(File.ReadAllText(discovery.ToolsCachePath))["tools"], t => (string)t["name"] == "belrator_unlock");
    }

    [Fact]
    public async Task WriteToolsRefuseWhileWritesAreOffAndNoteToolsAnswerLockedWhileLocked()
    {
        var id = (string)(await Tool("belrator_create_note", new JObject { ["name"] = "Plan" }))["id"];

        // With writes off, every write tool answers WRITE_DISABLED and the note count stays one.
        Mcp.WriteEnabled = false;
        foreach (var tool in new[] { "belrator_create_note", "belrator_rename_note", "belrator_star_note", "belrator_append_note", "belrator_write_note" })
            Assert.Equal("WRITE_DISABLED", (string)(await Tool(tool, new JObject { ["id"] = id, ["name"] = "X", ["text"] = "x", ["content"] = "x" }))["error"]);
        Assert.Single(await _container.Resolve<INotesRequestsService>().GetAll());

        // Lock pushes the trigger the lock hotkey pushes.
        await Vault.SetEncryptionPassword("pw", Convert.ToBase64String(new byte[32]), "verifier");
        // Waits up to five seconds for an AppNotification trigger; WhenAny returns the delay task
        // if none comes.
        var locked = new TaskCompletionSource<bool>();
        await _container.Resolve<ITriggerService>().Subscribe<AppNotification>(this, _ => locked.TrySetResult(true));
        Assert.True((bool)(await Tool("belrator_lock"))["locked"]);
        Assert.Same(locked.Task, await Task.WhenAny(locked.Task, Task.Delay(5000)));
        // Unsubscribes so the handler does not outlive this test in the trigger service.
        _container.Resolve<ITriggerService>().UnsubscribeFromAll(this);
        // Locks the vault directly so the checks below run against a locked vault.
        await Vault.Lock();

        foreach (var tool in new[] { "belrator_list_notes", "belrator_read_note", "belrator_search_notes", "belrator_tabs" })
            Assert.Equal("LOCKED", (string)(await Tool(tool, new JObject { ["id"] = id, ["query"] = "plan" }))["error"]);
        // The write switch is checked first.
        Assert.Equal("WRITE_DISABLED", (string)(await Tool("belrator_append_note", new JObject { ["id"] = id, ["text"] = "x" }))["error"]);
        Mcp.WriteEnabled = true;
        // With writes back on, the append tool reaches the lock check and answers LOCKED.
        Assert.Equal("LOCKED", (string)(await Tool("belrator_append_note", new JObject { ["id"] = id, ["text"] = "x" }))["error"]);

        Assert.True(await Vault.Unlock("pw"));
        Assert.True((bool)(await Tool("belrator_star_note", new JObject { ["id"] = id }))["ok"]);
        Mcp.Enabled = false;
        // With MCP itself disabled even a read tool answers MCP_DISABLED.
        Assert.Equal("MCP_DISABLED", (string)(await Tool("belrator_list_notes"))["error"]);
    }
}

using System.Threading.Tasks;
using Ixvanix.Requests.Models;

namespace Ixvanix.App.Services;

/// <summary>
/// Checks for and applies application updates (AppUpdater).
/// </summary>
public interface IUpdateService
{
    bool IsUpdateInProgress { get; }
    bool IsNewVersionApplied { get; }
    int Progress { get; }
    string NewUpdateVersion { get; }
    Task CheckForUpdates();
    Task Update();
}

/// <summary>
/// Loads the cache from its file at start-up and saves it back at shut-down (CacheFileLoader).
/// </summary>
public interface ICacheLoader
{
    Task Load();
    Task Save();
}

/// <summary>
/// Sent once when the services shut down.
/// </summary>
public sealed class FinalizeRequest : IFinalizeServiceRequest { }

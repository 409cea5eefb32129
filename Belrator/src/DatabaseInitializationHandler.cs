using System.Threading.Tasks;
using Ixvanix.Common;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using MediatR;
using Microsoft.Extensions.Logging;
using NeatView.Misc;

/// <summary>
///     Configures the main database entity ids and connects the relational database.
/// </summary>
internal sealed class DatabaseInitializationHandler: BaseRequestHandler, IRequestHandler<InitializeSettingsRequest> {
    #region Fields

    /// <summary>
    /// The relational database storage service
    /// </summary>
    private readonly IRelationalDbStorageService mDbStorage;

    /// <summary>
    ///     The storage services.
    /// </summary>
    private readonly IStorageService mStorageService;

    #endregion Fields

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="DatabaseInitializationHandler" /> class.
    /// </summary>
    /// <param name="aStorageService">The storage services.</param>
    /// <param name="aDbStorage">The relational database storage service.</param>
    /// <param name="aLogger">A logger</param>
    public DatabaseInitializationHandler(IStorageService aStorageService, IRelationalDbStorageService aDbStorage, ILogger<DatabaseInitializationHandler> aLogger)
        : base(aLogger) {
        mStorageService = aStorageService;
        mDbStorage = aDbStorage;
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Handles the specified request.
    /// </summary>
    /// <param name="aRequest">a request.</param>
    /// <param name="aCancellationToken">a cancellation token.</param>
    /// <returns>Task&lt;Unit&gt;.</returns>
    public async Task<Unit> Handle(InitializeSettingsRequest aRequest, System.Threading.CancellationToken aCancellationToken) {
        var lDb = mStorageService.GetDatabase("main");
        // Entity ids must be configured before the storage is connected, so keys are known when
        // the first entities are read or written.
        lDb.ConfigureEntityId<SettingsBase, string>(lX => lX.Id);
        lDb.ConfigureEntityId<ChildWindowLocationInfo, string>(lX => lX.Name);
        lDb.ConfigureEntityId<NoteItem, string>(lX => lX.Id);

        // Connect runs after the entity ids are configured on the main database.
        mDbStorage.Connect();

        return await Task.FromResult(Unit.Value);
    }

    #endregion Methods
}

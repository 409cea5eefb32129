/*
 * Gives one live, persisted instance per settings type. The first GetSettings for a type loads it
 * from the "settings" collection, or creates and inserts a default. It then caches the instance
 * and subscribes to its PropertyChanged event, so every property change is written back with
 * Update. ResetSettings drops the collection and empties the cache, so the next request starts
 * again from defaults.
 */
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Ixvanix.Common.Implementation
{
    public partial class SettingsService : ISettingService
    {
        public const string SettingsCollectionName = "settings";
        private readonly IStorageService _storageService;
        private readonly ILogger<SettingsService> _logger;
        private IDatabaseCollection<SettingsBase> _settingsTable;
        /// <summary>
        /// The in-memory cache holds at most one entry per exact runtime type, because entries are
        /// added only after the lookup below misses.
        /// </summary>
        private readonly List<SettingsBase> _settingsList;

        public SettingsService(IStorageService storageService, ILogger<SettingsService> logger)
        {
            _storageService = storageService;
            _logger = logger;
            _settingsTable = _storageService.GetDatabase().GetCollection<SettingsBase>(SettingsCollectionName);
            _settingsList = new List<SettingsBase>();
        }

        public T GetSettings<T>() where T : SettingsBase
        {
            try
            {
                // The match is on the exact type, so a cached subclass instance is not returned
                // for a request for its base type.
                var settings = _settingsList.FirstOrDefault(c => c.GetType() == typeof(T));
                if (settings != null)
                    return (T)settings;

                var settingsFromDb = GetSettingsFromDb<T>();
                // When storage has no entry, a default instance is inserted at once, so later
                // loads find it in the database.
                if (settingsFromDb == null)
                {
                    settingsFromDb = (T)Activator.CreateInstance(typeof(T));
                    _settingsTable.Insert(settingsFromDb);
                }
                _settingsList.Add(settingsFromDb);

                // Subscribing here makes each later property change call Update on the whole
                // object. A failed update is logged, and the exception is not rethrown to the
                // setter.
                settingsFromDb.PropertyChanged += SettingsOnPropertyChanged;

                return settingsFromDb;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Getting settings {0}", typeof(T).FullName);
                throw;
            }

        }

        private void SettingsOnPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            try
            {
                _settingsTable.Update((SettingsBase)sender!);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Updating settings {0}", sender!.GetType().FullName);
            }
        }

        public void ResetSettings()
        {
            try
            {
                // The stored collection is dropped and reopened, and the in-memory cache is
                // cleared so fresh settings are loaded or created on next access.
                _storageService.GetDatabase().DropCollection(SettingsCollectionName);
                _settingsTable = _storageService.GetDatabase().GetCollection<SettingsBase>(SettingsCollectionName);
                // Detaching the handlers stops old instances from writing into the new collection
                // once they leave the cache.
                foreach (var cached in _settingsList)
                    cached.PropertyChanged -= SettingsOnPropertyChanged;
                _settingsList.Clear();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Reset settings {0}", e.GetType().FullName);
                throw;
            }
        }
    }
}

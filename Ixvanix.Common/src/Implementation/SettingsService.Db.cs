using Ixvanix.Models.Models;

namespace Ixvanix.Common.Implementation
{
    public partial class SettingsService
    {
        /// <summary>
        /// Settings are stored under their type's full name, the Id SettingsBase gives them.
        /// </summary>
        private T GetSettingsFromDb<T>() where T : SettingsBase
        {
            return _settingsTable.FindById(typeof(T).FullName) as T;
        }
    }
}

/*
 * Base for settings groups: each instance gets an Id from its runtime type name and reports
 * changes through INotifyPropertyChanged. Subclasses call OnPropertyChanged from their setters,
 * and outside code can raise the same event with RaisePropertyChanged. Save raises that event with
 * the name Save, which matches no property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixvanix.Models.Models
{
    /// <summary>
    /// https://stackoverflow.com/a/5342663/1922126
    /// https://source.dot.net/#System.ComponentModel/System/ComponentModel/INotifyPropertyChanged.cs
    /// https://stackoverflow.com/a/1316417
    /// https://stackoverflow.com/a/25819475
    /// </summary>
    public class SettingsBase : INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// GetType returns the subclass, so a SettingsNotes instance gets the Id
        /// Ixvanix.Models.Settings.SettingsNotes; Id stays settable afterwards.
        /// </summary>
        protected SettingsBase()
        {
            // Set an unique Id (type's full name)
            Id = GetType().FullName;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets an unique settings identifier
        /// </summary>
        public string Id { get; set; }

        #endregion

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        public void Save()
        {
            OnPropertyChanged("Save");
        }

        #endregion
    }
}

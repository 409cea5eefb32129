/*
 * Defines a WPF menu item that adds its own bindable presentation state (sub-menu flag, combined
 * items, colours, tier badge, description, extra items) and raises PropertyChanged itself instead
 * of using dependency properties. Foreground and background each have two sources that exclude
 * each other: a direct brush or a resource key. Setting one source clears the other, and the
 * Effective getters prefer the brush, then the key's resource, else null. The Has flags derive
 * from those getters. A static factory builds items from a header, command, icon and parameter,
 * and builds separators flagged through ContextMenuExtension.
 */
using System;
using NeatView.Extent;
using NeatView.Enum;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace NeatView.Misc
{
    /// <summary>
    /// Bindings to these CLR properties update only through the PropertyChanged event below, so
    /// every setter that changes a derived value also raises notifications for its dependents.
    /// </summary>
    public class MenuItem : System.Windows.Controls.MenuItem, System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSubOpen;
        private Brush _customForeground;
        /// <summary>
        /// Any resource key object passed to TryFindResource; it is nulled whenever a direct
        /// foreground brush is set.
        /// </summary>
        private object _foregroundResourceKey;
        private Brush _customBackground;
        private object _backgroundResourceKey;
        private bool _isHighlightedItem;
        
        public bool IsSubOpen
        {
            get => this._isSubOpen;
            // SetField raises a notification only when the value actually changes.
            set => SetField(ref this._isSubOpen, value);
        }
        
        public bool IsCombined { get; set; }
        /// <summary>
        /// True when a brush is set directly or the key finds a Brush resource; a key that finds
        /// nothing, or finds a non-brush, gives false.
        /// </summary>
        public bool HasCustomForeground => EffectiveForeground != null;
        public List<MenuItem> CombinedItems { get; set; }
        
        #region Custom Foreground with Skin Support
        
        public Brush CustomForeground
        {
            get => _customForeground;
            set
            {
                // SetField returns true only on a real change, so dependents are notified only
                // then. Setting null over an existing brush still counts as a change, so the key
                // is cleared too and both sources end up empty.
                if (SetField(ref _customForeground, value))
                {
                    // Clear resource key when setting custom brush directly
                    _foregroundResourceKey = null;
                    OnPropertyChanged(nameof(ForegroundResourceKey));
                    OnPropertyChanged(nameof(EffectiveForeground));
                    OnPropertyChanged(nameof(HasCustomForeground));
                }
            }
        }
        
        public object ForegroundResourceKey
        {
            get => _foregroundResourceKey;
            set
            {
                if (SetField(ref _foregroundResourceKey, value))
                {
                    // Writes the field directly rather than through the CustomForeground setter,
                    // so that setter's own key clearing and notifications do not run in reverse.
                    _customForeground = null; // will clear any CustomForeground
                    OnPropertyChanged(nameof(EffectiveForeground));
                    OnPropertyChanged(nameof(CustomForeground));
                    OnPropertyChanged(nameof(HasCustomForeground));
                }
            }
        }
        
        /// <summary>
        /// Resolved on every read rather than cached, so a binding sees a new resource only after a
        /// notification is raised for this property.
        /// </summary>
        public Brush EffectiveForeground
        {
            get
            {
                // Priority: CustomForeground > ResourceKey
                if (_customForeground != null)
                    return _customForeground;
                
                if (_foregroundResourceKey != null)
                {
                    // A resource that is missing, or is not a Brush, falls through to null.
                    if (this.TryFindResource(_foregroundResourceKey) is Brush brush)
                        return brush;
                }
                
                return null;
            }
        }
        
        #endregion
        
        #region Custom Background with Skin Support
        
        public bool HasCustomBackground => EffectiveBackground != null;
        
        public Brush CustomBackground
        {
            get => _customBackground;
            set
            {
                if (SetField(ref _customBackground, value))
                {
                    // Clear resource key when setting custom brush directly
                    _backgroundResourceKey = null;
                    OnPropertyChanged(nameof(BackgroundResourceKey));
                    OnPropertyChanged(nameof(EffectiveBackground));
                    OnPropertyChanged(nameof(HasCustomBackground));
                }
            }
        }
        
        public object BackgroundResourceKey
        {
            get => _backgroundResourceKey;
            set
            {
                if (SetField(ref _backgroundResourceKey, value))
                {
                    _customBackground = null; // will clear any CustomBackground
                    OnPropertyChanged(nameof(EffectiveBackground));
                    OnPropertyChanged(nameof(HasCustomBackground));
                }
            }
        }
        
        public bool IsHighlightedItem
        {
            get => this._isHighlightedItem;
            set
            {
                // Same equality guard as SetField, written inline.
                if (value == this._isHighlightedItem) 
                    return;

                this._isHighlightedItem = value;
                this.OnPropertyChanged(nameof(this.IsHighlightedItem));
            }
        }
        
        public Brush EffectiveBackground
        {
            get
            {
                // Priority: CustomBackground > ResourceKey
                if (_customBackground != null)
                    return _customBackground;
                
                if (_backgroundResourceKey != null)
                {
                    if (this.TryFindResource(_backgroundResourceKey) is Brush brush)
                        return brush;
                }
                
                return null;
            }
        }
        
        #endregion
        
        private ButtonColor _buttonColor;
        public ButtonColor ButtonColor
        {
            get => _buttonColor;
            set
            {
                if (object.Equals(value, _buttonColor)) return;
                _buttonColor = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<MenuItem> _extraItems;
        public ObservableCollection<MenuItem> ExtraItems
        {
            get => _extraItems;
            set
            {
                // Notifies only when the collection object is replaced; adding or removing items
                // raises the collection's own CollectionChanged instead.
                if (object.Equals(value, _extraItems)) return;
                _extraItems = value;
                OnPropertyChanged();
            }
        }
        
        private string _requiredTierBadge;
        public string RequiredTierBadge
        {
            get => _requiredTierBadge;
            set
            {
                if (value == _requiredTierBadge) return;
                _requiredTierBadge = value;
                OnPropertyChanged();
                // HasRequiredTierBadge is computed from this field, so it is notified together
                // with it.
                OnPropertyChanged(nameof(HasRequiredTierBadge));
            }
        }

        /// <summary>
        /// Both null and the empty string count as no badge.
        /// </summary>
        public bool HasRequiredTierBadge => !string.IsNullOrEmpty(_requiredTierBadge);

        private string _description;
        public string Description
        {
            get => _description;
            set
            {
                if (value == _description) return;
                _description = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasDescription));
            }
        }

        /// <summary>
        /// Like the badge flag, this treats null and the empty string as no description.
        /// </summary>
        public bool HasDescription => !string.IsNullOrEmpty(_description);

        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a bare OnPropertyChanged() in
        /// a setter names that setter's property.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // When the values compare equal, the field and listeners are left untouched and false
            // tells the caller to skip its dependent notifications.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Convenience constructors that set header, command, icon and parameter through object
    /// initializers.
    /// </summary>
    public static class MenuItemFactory
    {
        /// <summary>
        /// Helper method to create a menu item with a command.
        /// </summary>
        /// <param name="header">The menu item str.</param>
        /// <param name="command">The command.</param>
        /// <returns>An instance of a <see cref="T:NeatView.Misc.MenuItem" />.</returns>
        public static MenuItem Create(string header, ICommand command, object icon)
        {
            return new MenuItem()
            {
                Header = header,
                Command = command,
                Icon = icon
            };
        }

        /// <summary>
        /// Helper method to create a menu item with a command.
        /// </summary>
        /// <param name="header">The menu item str.</param>
        /// <param name="command">The command.</param>
        /// <param name="commandParameter">The command parameter.</param>
        /// <returns>An instance of a <see cref="T:NeatView.Misc.MenuItem" />.</returns>
        public static MenuItem Create(string header, ICommand command, object icon, object commandParameter)
        {
            return new MenuItem()
            {
                Header = header,
                Command = command,
                Icon = icon,
                CommandParameter = commandParameter,
            };
        }

        /// <summary>
        /// Helper method to create a menu item without a command or icon.
        /// </summary>
        /// <param name="header">The menu item str.</param>
        /// <returns>An instance of a <see cref="T:NeatView.Misc.MenuItem" />.</returns>
        public static MenuItem Create(string header)
        {
            return new MenuItem()
            {
                Header = header
            };
        }
        
        public static MenuItem Create(string header, ICommand command)
        {
            return new MenuItem()
            {
                Header = header,
                Command = command
            };
        }

        /// <summary>
        /// Helper method to create a seperator menu item.
        /// </summary>
        /// <returns>An instance of a seperator menu item.</returns>
        public static MenuItem CreateSeparator()
        {
            var seperatorMenu = new MenuItem();
            // The separator is an ordinary MenuItem marked by an attached property, so it can sit
            // in the same MenuItem collections as other entries.
            ContextMenuExtension.SetIsSeparator(seperatorMenu, true);
            return seperatorMenu;
        }
    }
}

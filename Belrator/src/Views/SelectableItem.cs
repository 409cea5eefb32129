/*
 * Item with a fixed id, name and category plus a selection flag that starts true and raises
 * IsSelected change notification. Id, name and category can't change after construction, so only
 * the flag needs notification.
 */
using Views;
using GalaSoft.MvvmLight;

namespace Views {
        internal sealed class SelectableItem : ViewModelBase
        {
            private bool isSelected;
            private readonly string id;
            private readonly string name;
            private readonly string category;

            public SelectableItem(string id, string name, string category)
            {
                this.id = id;
                this.name = name;
                this.category = category;
                isSelected = true;
            }

            public string Id => id;

            public string Name => name;

            public string Category => category;

            public bool IsSelected
            {
                get => isSelected;
                set
                {
                    // Setting the current value again returns early, so bound views get no
                    // redundant IsSelected notifications.
                    if (value == isSelected)
                    {
                        return;
                    }

                    isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }
    }

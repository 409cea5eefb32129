/*
 * Shows name and value pairs grouped by category. The control is its own data context.
 * AddProperties wraps the given list in an observable collection, takes its default collection
 * view, groups it by each item's Category and raises PropertyChanged for Items so bindings pick up
 * the new view. Each call replaces the previous view rather than adding to it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace NeatView.Controls
{
    public partial class PropertiesList : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public PropertiesList()
        {
            // Set before InitializeComponent so the XAML's bindings, such as the one on Items,
            // resolve against this control.
            DataContext = this;
            InitializeComponent();
        }

        public CollectionView Items { get; set; }

        public void AddProperties(List<PropertiesListItem> propertiesListItems)
        {
            var observable = new ObservableCollection<PropertiesListItem>(propertiesListItems);
            Items = (CollectionView) CollectionViewSource.GetDefaultView(observable);
            var groupDescription = new PropertyGroupDescription("Category");
            Items.GroupDescriptions.Add(groupDescription);

            // Items is a plain auto-property, so without this notification the XAML bound to it
            // would keep showing the old view.
            OnPropertyChanged("Items");
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public class PropertiesListItem
    {
        public PropertiesListItem(string name, string value, string category)
        {
            Name = name;
            Value = value;
            Category = category;
        }

        public string Name { get; }
        public string Value { get; }
        public string Category { get; }
    }
}

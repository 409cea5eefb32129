/*
 * Picks CombinedMenuItemStyle for MenuItem items whose IsCombined is true, and MenuItemStyle for
 * everything else.
 */
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Misc {
	public class MenuItemStyleSelector : StyleSelector {
		public Style MenuItemStyle { get; set; }
		public Style CombinedMenuItemStyle { get; set; }

		public override Style SelectStyle(object item, DependencyObject container) {
			if (item is MenuItem menuItem && menuItem.IsCombined) {
				return CombinedMenuItemStyle;
			}
			return MenuItemStyle;
		}
	}
}

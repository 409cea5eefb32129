/*
 * Finds the tab overlay for an element: the element itself, or its nearest visual ancestor
 * implementing ITabOverlay.
 */
using System.Windows;

namespace NeatView.Misc {
	public static class CurrentTab {
		public static ITabOverlay GetCurrentTabOverlay(DependencyObject obj) {
			return (obj as ITabOverlay) ?? GuiUtils.FindParent<ITabOverlay>(obj);
		}
	}
}

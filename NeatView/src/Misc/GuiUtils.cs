/*
 * Dispatcher and visual-tree helpers for WPF code. Invoke and BeginInvoke route work onto the
 * application's UI thread, or onto the calling thread's dispatcher when no Application exists. The
 * tree helpers walk children, visual parents, or logical-then-visual parents.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using NeatView.Controls;

namespace NeatView.Misc {
	public static class GuiUtils {
		/// <summary>
		/// Synchronous. Passing false for check skips the inline shortcut and always goes through
		/// Dispatcher.Invoke.
		/// </summary>
		public static void Invoke(Action action, bool check = true) {
			if (Application.Current != null) {
				if (check && Thread.CurrentThread == Application.Current.Dispatcher.Thread) {
					action(); //некоторые вещи требуют выполнения строго в ГПИ потоке
					return;
				}

				Application.Current.Dispatcher.Invoke(action);
			} else {
				// Without an Application, uses the calling thread's dispatcher.
				Dispatcher.CurrentDispatcher.Invoke(action);
			}
		}

		/// <summary>
		/// On the UI thread the action runs inline and synchronously, so callers there can't rely
		/// on it being deferred.
		/// </summary>
		public static void BeginInvoke(Action action) {
			if (Application.Current != null) {
				if (Thread.CurrentThread == Application.Current.Dispatcher.Thread) {
					action();
					return;
				}

				Application.Current.Dispatcher.BeginInvoke(action);
			} else {
				Dispatcher.CurrentDispatcher.BeginInvoke(action);
			}
		}

		public static SubDialogOverlay GetRootDialog(this Application app) => (app.MainWindow as NeatView.Views.TabbedWindow)?.SubDialogOverlay;

		/// <summary>
		/// Returns the view's first item, or default for an empty view; the cast throws if that
		/// item isn't a T.
		/// </summary>
		public static T First<T>(this ICollectionView view) {
			IEnumerator iter = view.GetEnumerator();
			if (iter == null) return default(T);

			if (!iter.MoveNext()) return default(T);
			return (T)iter.Current;
		}

		/// <summary>
		/// Depth-first, pre-order: each child is checked before its own subtree and the first match
		/// wins; null when nothing matches.
		/// </summary>
		public static TChildItem FindVisualChild<TChildItem>(DependencyObject obj)
			where TChildItem : DependencyObject {
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++) {
				DependencyObject child = VisualTreeHelper.GetChild(obj, i);
				if (child != null && child is TChildItem) {
					return (TChildItem)child;
				}

				TChildItem childOfChild = FindVisualChild<TChildItem>(child);
				if (childOfChild != null) {
					return childOfChild;
				}
			}

			return null;
		}

		/// <summary>
		/// Walks visual parents upward; returns null at the root, and any exception during the walk
		/// also yields null.
		/// </summary>
		public static T FindParent<T>(DependencyObject child) where T : class {
			try {
				DependencyObject parentObject = VisualTreeHelper.GetParent(child);
				if (parentObject == null) {
					return null;
				}

				T parent = parentObject as T;
				return parent ?? FindParent<T>(parentObject);
			} catch (Exception) {
				return default(T);
			}
		}

		/// <summary>
		/// True when obj is child itself or one of its visual ancestors.
		/// </summary>
		public static bool IsPartOfControl(DependencyObject child, UIElement obj) {
			if (child == obj) {
				return true;
			}

			DependencyObject parent = VisualTreeHelper.GetParent(child);
			while (parent != null) {
				if (parent == obj) {
					break;
				}

				parent = VisualTreeHelper.GetParent(parent);
			}

			return parent != null;
		}

		/// <summary>
		/// Struct and logical parents
		/// </summary>
		public static DependencyObject GetParent(DependencyObject obj) {
			if (obj == null)
				return null;

			// Content elements are not visuals, so their content parent is tried first, then their
			// logical parent.
			if (obj is ContentElement ce) {
				DependencyObject parent = ContentOperations.GetParent(ce);
				if (parent != null)
					return parent;

				return (ce as FrameworkContentElement)?.Parent;
			}

			// Framework elements prefer their logical parent; the visual parent is the fallback
			// for these and for all other objects.
			if (obj is FrameworkElement fe) {
				DependencyObject parent = fe.Parent;
				if (parent != null)
					return parent;
			}

			return VisualTreeHelper.GetParent(obj);
		}
	}
}

/*
 * Reads plain text from a data object, trying twice with a 50 ms pause when the read throws
 * ExternalException or OutOfMemoryException; after two failures it returns false.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace NeatView.Misc {
	public static class ClipboardUtils {
		private const int RetryDelayMs = 50;

		public static bool TryGetText(IDataObject dataObject, out string text) {
			text = null;

			if (dataObject == null) {
				return false;
			}

			for (int attempt = 0; attempt < 2; attempt++) {
				if (attempt > 0) {
					Thread.Sleep(RetryDelayMs);
				}

				try {
					// A missing text format returns false at once, without a retry.
					if (!dataObject.GetDataPresent(DataFormats.Text)) {
						return false;
					}

					text = Convert.ToString(dataObject.GetData(DataFormats.Text));
					return true;
				} catch (ExternalException) {
				} catch (OutOfMemoryException) {
				}
			}

			return false;
		}
	}
}

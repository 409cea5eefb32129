/*
 * Event data carrying a fixed message id and an optional settable parameter.
 */
using System;

namespace NeatView.Misc {
	public class CustomMessageArgs : EventArgs {
		public CustomMessageArgs(string messageId) {
			MessageId = messageId;
		}

		public string MessageId { get; }
		public string Parameter { get; set; }
	}
}

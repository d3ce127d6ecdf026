/*
 * Shows WPF message boxes. The title is CommonResource.MessageBoxTitle unless a caption is passed
 * in.
 */
using System.Windows;

namespace Dazzle.Model.MessageBoxService {
	/// <summary>
	/// Message boxes for the user (WPF: they show on Windows only).
	/// </summary>
	public static class MessageBoxProvider {
		public static void ShowTopMost(string message, MessageBoxButton button, MessageBoxImage image) {
			ShowTopMost(CommonResource.MessageBoxTitle, message, button, image);
		}

		public static void ShowTopMost(string caption, string message, MessageBoxButton button, MessageBoxImage image) {
			// DefaultDesktopOnly shows the box on the active desktop without an owner window. The
			// user's answer is thrown away, so ShowTopMost suits messages that ask no question.
			MessageBox.Show(message, caption, button, image, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
		}

		/// <summary>
		/// Returns the button the user pressed, and passes no MessageBoxOptions, unlike
		/// ShowTopMost.
		/// </summary>
		public static MessageBoxResult Show(string message, MessageBoxButton button, MessageBoxImage image) {
			return MessageBox.Show(message, CommonResource.MessageBoxTitle, button, image);
		}
	}
}

using System.Windows;

using Dazzle.Model.MessageBoxService;

namespace Dazzle.Install.Env {
	public static class Extensions {
		/// <summary>
		/// Tells the user, unless silent, that no client for these client types is installed.
		/// </summary>
		public static void WarnNoClient(bool silent, string extensionClientTypes) {
			// When silent, no box is shown and nothing is traced.
			if (!silent) {
				MessageBoxProvider.ShowTopMost(string.Format(CommonResource.NoClientInstalled, extensionClientTypes),
					MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}
	}
}

/*
 * Holds fixed English texts for message boxes, tooltips and launch progress, each returned as a
 * constant string. The texts that contain {0} are composite format strings, and the caller fills
 * them with string.Format before showing them.
 */
namespace Dazzle {
	/// <summary>
	/// The user-facing strings.
	/// </summary>
	public static class CommonResource {
		public static string MessageBoxTitle { get { return "Dazzle"; } }
		public static string MessageBoxProvider_Show_Obrotro_Receiver { get { return "Obrotro Receiver"; } }
		public static string ToolTipWorksOffline { get { return "works offline"; } }
		public static string LaunchProgressUI_Show_Contacting_store { get { return "Contacting store..."; } }
		/// <summary>
		/// This is a format string: string.Format(LaunchBoxMoreInfo, "Mail") gives "Starting Mail".
		/// </summary>
		public static string LaunchBoxMoreInfo { get { return "Starting {0}"; } }
		public static string LogMsgFailedToDetermineOS { get { return "Failed to determine the operating system."; } }
		public static string NoCredentialsSupplied { get { return "No credentials were supplied, so the application was not started."; } }
		public static string CouldNotStartApp { get { return "Could not start the application"; } }
		/// <summary>
		/// The store goes into {0}. If the text is shown without being formatted, the braces appear
		/// literally.
		/// </summary>
		public static string FarmUnReachable { get { return "The store {0} could not be contacted."; } }
		public static string StoreNotFound { get { return "The store of this application could not be found."; } }
		public static string NotDownloaded { get { return "The application has not been downloaded for offline use yet."; } }
		public static string LaunchFailedCertificate { get { return "The application could not be started: the store's certificate is not trusted."; } }
		public static string LaunchCurrentDesktop { get { return "{0} cannot be started from within itself."; } }
		public static string SessionExceeded { get { return "The application could not be started: you have reached the limit of sessions."; } }
		/// <summary>
		/// This form asks a question, so it suits a box with Yes and No buttons.
		/// LaunchFailedAppUnavailable states the same case without asking.
		/// </summary>
		public static string LaunchFailedAppUnavailableRemove { get { return "{0} is no longer available. Do you want to remove it?"; } }
		public static string LaunchFailedAppUnavailable { get { return "{0} is no longer available."; } }
		public static string LaunchFailed { get { return "The application could not be started."; } }
		public static string Launch_AppIsRevoked { get { return "Your access to this application has been revoked."; } }
		public static string LaunchFailedInternalError { get { return "The application could not be started because of an internal error."; } }
		public static string DisabledPublishedContent { get { return "Opening {0} has been disabled by your administrator."; } }
		/// <summary>
		/// Extensions.WarnNoClient fills {0} with the client types it is given, so "ica" gives "No
		/// client is installed for this application (ica)."
		/// </summary>
		public static string NoClientInstalled { get { return "No client is installed for this application ({0})."; } }
	}
}

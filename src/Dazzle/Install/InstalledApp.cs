namespace Dazzle.Install {
	/// <summary>
	/// An application installed by Dazzle: an entry under the Uninstall key with an ObrotroID.
	/// </summary>
	public class InstalledApp {
		public string ObrotroId { get; set; }
		public string DisplayName { get; set; }
		public string DisplayIcon { get; set; }
		/// <summary>
		/// The subkey name under the Uninstall key, not a full path.
		/// </summary>
		public string RegistryKey { get; set; }
	}
}

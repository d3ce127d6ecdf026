/*
 * Reads Dazzle's settings from values under HKCU\Software\Obrotro\Dazzle and falls back to a
 * default when the key or the value is absent. Every property reopens the key on each read, so a
 * registry change takes effect at the next access without a restart. The typed getters turn the
 * stored value into text first and then parse it, so a value that fails to parse throws.
 * PrimaryStoreConfigRegistryKey is the only setting kept in memory and set by code.
 */
using System;
using System.Globalization;
using System.IO;

using Microsoft.Win32;

using Dazzle.DB;

namespace Dazzle {
	/// <summary>
	/// Stored by member name. GetEnum matches names without regard to case, so "requirehttps" reads
	/// as RequireHTTPS.
	/// </summary>
	public enum AllowAddStore { AllowAll, RequireHTTPS, DisableAllAddStores }

	public enum ICALaunchMethod { None, File }

	/// <summary>
	/// The settings of Dazzle: each is read when asked from the value of the same name
	/// under HKCU\Software\Obrotro\Dazzle, else it has its default.
	/// </summary>
	public static class Config {
		private const string RegistryKeyName = @"Software\Obrotro\Dazzle";

		private static string DazzleDataDir {
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro", "Dazzle"); }
		}

		internal static string GetString(string name, string defaultValue) {
			// The key is opened read-only and disposed after each read. A missing key yields null
			// and therefore the default.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyName)) {
				object value = key == null ? null : key.GetValue(name);
				// Any kind of stored value becomes invariant text, so a DWORD 1 becomes "1" and
				// every typed getter parses text in the same way.
				return value == null ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		private static bool GetBool(string name, bool defaultValue) {
			string value = GetString(name, defaultValue.ToString());
			int number;
			// Numbers and words are both accepted: "0" gives false, "1" or "5" gives true, and
			// "False" is parsed as a word. Any other text makes bool.Parse throw FormatException.
			return int.TryParse(value, out number) ? number != 0 : bool.Parse(value);
		}

		private static int GetInt(string name, int defaultValue) {
			// The invariant culture on both sides lets the default round-trip. Text that is not a
			// number throws FormatException.
			return int.Parse(GetString(name, defaultValue.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
		}

		private static T GetEnum<T>(string name, T defaultValue) {
			// Enum.Parse also accepts numeric text, so "1" for ICALaunchMethod gives File. An
			// unknown name throws ArgumentException.
			return (T)Enum.Parse(typeof(T), GetString(name, defaultValue.ToString()), true);
		}

		public static string ImageCacheDir { get { return GetString("ImageCacheDir", Path.Combine(DazzleDataDir, "Icons")); } }
		public static string CacheDirectory { get { return GetString("CacheDirectory", DazzleDataDir); } }
		public static string ObrotroICAPath { get { return GetString("ObrotroICAPath", ""); } }
		public static string ObrotroRadeProg { get { return GetString("ObrotroRadeProg", ""); } }
		public static ICALaunchMethod ICALaunchMethod { get { return GetEnum("ICALaunchMethod", ICALaunchMethod.File); } }
		public static AllowAddStore AllowAddStore { get { return GetEnum("AllowAddStore", AllowAddStore.AllowAll); } }
		public static bool RegisteredWithReceiver { get { return GetBool("RegisteredWithReceiver", false); } }
		public static int MaxSimultaneousImageFetches { get { return GetInt("MaxSimultaneousImageFetches", 4); } }
		public static bool TreatOfflineAppsAsOnline { get { return GetBool("TreatOfflineAppsAsOnline", false); } }
		public static bool DemoMode { get { return GetBool("DemoMode", false); } }
		public static bool DisableCacheOfResourceList { get { return GetBool("DisableCacheOfResourceList", false); } }
		public static bool EagerFetchIcons { get { return GetBool("EagerFetchIcons", true); } }
		/// <summary>
		/// The value is stored as whole seconds, so the default of 60 gives one minute.
		/// </summary>
		public static TimeSpan FTALoopPreventionTime { get { return TimeSpan.FromSeconds(GetInt("FTALoopPreventionTime", 60)); } }
		public static bool EnabledDefaultFTAs { get { return GetBool("EnabledDefaultFTAs", false); } }
		public static bool EnableFTACheckOnFirstUse { get { return GetBool("EnableFTACheckOnFirstUse", false); } }
		public static bool AskToRemoveResourcesOnLaunch { get { return GetBool("AskToRemoveResourcesOnLaunch", false); } }
		public static bool PublishSafeContent { get { return GetBool("PublishSafeContent", true); } }
		public static bool PublishUnsafeContent { get { return GetBool("PublishUnsafeContent", false); } }

		/// <summary>
		/// This setting is not read from the registry. It stays null until code sets it and keeps
		/// its value for the life of the process.
		/// </summary>
		public static string PrimaryStoreConfigRegistryKey { get; set; }

		public static void CheckForInstalledComponentsWhenNeeded() {
			// Each read of ObrotroICAPath here reopens the registry key. The call only traces
			// whether the files exist and changes nothing.
			Tracer.Launch.Trace("ICA client '{0}' installed: {1}", ObrotroICAPath, File.Exists(ObrotroICAPath));
			Tracer.Launch.Trace("Streaming client '{0}' installed: {1}", ObrotroRadeProg, File.Exists(ObrotroRadeProg));
		}
	}
}

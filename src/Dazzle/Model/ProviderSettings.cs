/*
 * Loads a provider's settings from values under a key in HKEY_CURRENT_USER, and ReInit can reload
 * them from another key. A missing key or value gives a null string, a false flag or a launch
 * timeout of 300 seconds. IsLoaded tells whether the key opened. Two static helpers clean up
 * folder paths for shortcuts.
 */
using System;

using Microsoft.Win32;

namespace Dazzle.Model {
	/// <summary>
	/// The settings of a store, read from the values of the same names under HKCU\&lt;key&gt;.
	/// </summary>
	public class ProviderSettings : IProviderSettings {
		private static readonly TimeSpan DefaultLaunchTimeout = TimeSpan.FromSeconds(300);

		public ProviderSettings(string registryKey) {
			ReInit(registryKey);
		}

		public void ReInit(string registryKey) {
			// A null name, or a key that cannot be opened, leaves key null. Every getter below
			// then reads null, so each property is reset to its default instead of keeping its old
			// value.
			using (RegistryKey key = registryKey == null ? null : Registry.CurrentUser.OpenSubKey(registryKey)) {
				IsLoaded = key != null;
				StartMenuRootUnderPrograms = GetString(key, "StartMenuRootUnderPrograms");
				DesktopRoot = GetString(key, "DesktopRoot");
				UseCategoryAsStartMenuPath = GetBool(key, "UseCategoryAsStartMenuPath");
				EnableStartMenuFolder = GetBool(key, "EnableStartMenuFolder");
				UseDifferentPathsforStartmenuAndDesktop = GetBool(key, "UseDifferentPathsforStartmenuAndDesktop");
				UseCategoryAsDesktopPath = GetBool(key, "UseCategoryAsDesktopPath");
				UnsubscribeOnUninstall = GetBool(key, "UnsubscribeOnUninstall");
				HideStore = GetBool(key, "HideStore");
				string timeout = GetString(key, "LaunchTimeout");
				// "60" gives 60 seconds. int.Parse throws FormatException on text that is not a
				// whole number, such as "5m".
				LaunchTimeout = timeout == null ? DefaultLaunchTimeout : TimeSpan.FromSeconds(int.Parse(timeout));
			}
		}

		private static string GetString(RegistryKey key, string name) {
			object value = key == null ? null : key.GetValue(name);
			// ToString turns a DWORD or another typed value into text, so a DWORD 1 reaches
			// GetBool and int.Parse as "1".
			return value == null ? null : value.ToString();
		}

		private static bool GetBool(RegistryKey key, string name) {
			string value = GetString(key, name);
			int number;
			// Numbers decide first: "0" is false and "2" is true. Otherwise only "true", in any
			// case, counts, so "yes" or a missing value gives false.
			return int.TryParse(value, out number) ? number != 0 : string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
		}

		public bool IsLoaded { get; private set; }
		public bool HideStore { get; private set; }
		public string StartMenuRootUnderPrograms { get; private set; }
		public bool UseCategoryAsStartMenuPath { get; private set; }
		public bool EnableStartMenuFolder { get; private set; }
		public string DesktopRoot { get; private set; }
		public bool UseDifferentPathsforStartmenuAndDesktop { get; private set; }
		public bool UseCategoryAsDesktopPath { get; private set; }
		public bool UnsubscribeOnUninstall { get; private set; }
		public TimeSpan LaunchTimeout { get; private set; }

		/// <summary>
		/// Shortcuts must not go to the Startup folder: drops a leading Startup folder of the path.
		/// </summary>
		public static string EnsureDirectoryIsNotUnderStartup(string path) {
			// A path that is just "startup" becomes an empty path. The path must not be null, or
			// Equals throws.
			if (path.Equals("Startup", StringComparison.OrdinalIgnoreCase)) {
				return "";
			}
			// "Startup\Tools" gives "Tools", and only one leading level is removed. The backslash
			// is part of the test, so "Startups\x" is left as it is.
			if (path.StartsWith("Startup\\", StringComparison.OrdinalIgnoreCase)) {
				return path.Substring("Startup\\".Length);
			}
			return path;
		}

		public static string RemoveSpecialCharacters(string path) {
			// Removes the characters that Windows forbids in file names, except the backslash, so
			// folder separators survive: "A:B\C?" becomes "AB\C".
			foreach (char c in "<>:\"/|?*") {
				path = path.Replace(c.ToString(), "");
			}
			return path;
		}
	}
}

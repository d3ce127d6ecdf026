/*
 * Reads the per-user Uninstall entries to find applications that carry an ObrotroID value, and
 * looks up further values of one such entry. InstalledApps builds a new list from the registry on
 * every read, so each lookup by rid rescans all entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Win32;

namespace Dazzle.Install.Env {
	public static class Installer {
		private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

		public static IEnumerable<InstalledApp> InstalledApps {
			get {
				List<InstalledApp> apps = new List<InstalledApp>();
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
					if (key == null) return apps;
					foreach (string name in key.GetSubKeyNames()) {
						using (RegistryKey app = key.OpenSubKey(name)) {
							// An entry is skipped when its ObrotroID is missing or is not a
							// string.
							if (app.GetValue("ObrotroID") is string id) {
								apps.Add(new InstalledApp {
									ObrotroId = id,
									DisplayName = app.GetValue("DisplayName") as string,
									DisplayIcon = app.GetValue("DisplayIcon") as string,
									RegistryKey = name,
								});
							}
						}
					}
				}
				return apps;
			}
		}

		private static string GetAppValue(string registryKey, string name) {
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey + "\\" + registryKey)) {
				return key == null ? null : key.GetValue(name) as string;
			}
		}

		/// <summary>
		/// The package (profile) of the streamed app installed for the rid, or null.
		/// </summary>
		public static string GetRadePackage(string rid) {
			// If two entries share an id, the first one listed is used.
			InstalledApp app = InstalledApps.FirstOrDefault(a => a.ObrotroId == rid);
			return app == null ? null : GetAppValue(app.RegistryKey, "RadePackage");
		}

		/// <summary>
		/// Whether the installed app of that entry is deployed for offline use.
		/// </summary>
		public static bool GetRadeDeployApp_ByReg(string registryKey) {
			// A null entry gives false. Otherwise RadeDeploy must read "true" in any case, so
			// "TRUE" counts and "1" does not.
			return registryKey != null && string.Equals(GetAppValue(registryKey, "RadeDeploy"), "true", StringComparison.OrdinalIgnoreCase);
		}
	}
}

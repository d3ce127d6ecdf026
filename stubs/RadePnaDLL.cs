// Stand-in for the streaming client's offline-app API (RadePnaDLL): the offline apps are kept under
// HKCU\Software\Obrotro\Streaming\OfflineApps\<rid> and handed out in native memory as the real API does.
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32;

namespace Dazzle.Streaming {
	public static class RadePnaDLL {
		private const string OfflineAppsKey = @"Software\Obrotro\Streaming\OfflineApps";

		[StructLayout(LayoutKind.Sequential)]
		public class RADE_OFFLINE_APP {
			public uint dwDownloadPercent;
			public IntPtr pszBrowserName;
			public IntPtr pszPkgLocation;
			public uint dwLicenseDaysLeft;
			public uint dwLicensePeriod;
			public IntPtr pszInitialApp;
			public IntPtr pszFriendlyName;
		}

		private static readonly int Size = Marshal.SizeOf(typeof(RADE_OFFLINE_APP));

		public static uint RadePNA_OfflineAppsEnum(out IntPtr apps, out uint count) {
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OfflineAppsKey)) {
				string[] rids = key.GetSubKeyNames();
				count = (uint)rids.Length;
				apps = Marshal.AllocHGlobal(Math.Max(1, rids.Length) * Size);
				for (int i = 0; i < rids.Length; i++) {
					using (RegistryKey app = key.OpenSubKey(rids[i])) {
						RADE_OFFLINE_APP entry = new RADE_OFFLINE_APP {
							dwDownloadPercent = Convert.ToUInt32(app.GetValue("DownloadPercent", 100)),
							pszBrowserName = Marshal.StringToHGlobalUni(rids[i]),
							pszPkgLocation = Marshal.StringToHGlobalUni(app.GetValue("PackageLocation") as string),
							dwLicenseDaysLeft = Convert.ToUInt32(app.GetValue("LicenseDaysLeft", 0)),
							dwLicensePeriod = Convert.ToUInt32(app.GetValue("LicensePeriod", 0)),
							pszInitialApp = Marshal.StringToHGlobalUni(app.GetValue("InitialApp") as string),
							pszFriendlyName = Marshal.StringToHGlobalUni(app.GetValue("FriendlyName") as string),
						};
						Marshal.StructureToPtr(entry, apps + i * Size, false);
					}
				}
			}
			return 0;
		}

		public static void RadePNA_OfflineAppsFree(IntPtr apps, uint count) {
			for (int i = 0; i < count; i++) {
				RADE_OFFLINE_APP entry = new RADE_OFFLINE_APP();
				Marshal.PtrToStructure(apps + i * Size, entry);
				Marshal.FreeHGlobal(entry.pszBrowserName);
				Marshal.FreeHGlobal(entry.pszPkgLocation);
				Marshal.FreeHGlobal(entry.pszInitialApp);
				Marshal.FreeHGlobal(entry.pszFriendlyName);
			}
			Marshal.FreeHGlobal(apps);
		}

		public static void RadePNA_OfflineAppDelete(string rid) {
			Registry.CurrentUser.DeleteSubKeyTree(OfflineAppsKey + "\\" + rid, false);
		}
	}
}

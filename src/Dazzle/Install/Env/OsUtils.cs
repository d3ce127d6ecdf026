/*
 * Answers small questions about the running Windows system: the user's language, workstation or
 * server, the service pack and 64-bit support.
 */
using System;
using System.Globalization;
using System.Linq;

using Microsoft.Win32;

namespace Dazzle.Install.Env {
	public static class OsUtils {
		public static uint GetUserDefaultLangID() {
			return (uint)CultureInfo.CurrentCulture.LCID;
		}

		/// <summary>
		/// isWorkstation: a workstation (not a server) system; servicePack: the number of the service pack, else 0.
		/// </summary>
		public static void GetExtendedOSInfo(out bool isWorkstation, out int servicePack) {
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions")) {
				string productType = key == null ? null : key.GetValue("ProductType") as string;
				// A missing key or value counts as a workstation. Only ServerNT and LanmanNT mark
				// a server.
				isWorkstation = productType != "ServerNT" && productType != "LanmanNT";
			}
			string digits = new string(Environment.OSVersion.ServicePack.Where(char.IsDigit).ToArray());
			// The digits in the service pack text are joined, so "Service Pack 2" gives 2. Text
			// with no digits gives 0.
			servicePack = digits.Length == 0 ? 0 : int.Parse(digits);
		}

		public static bool Is64BitMachine() {
			return Environment.Is64BitOperatingSystem;
		}
	}
}

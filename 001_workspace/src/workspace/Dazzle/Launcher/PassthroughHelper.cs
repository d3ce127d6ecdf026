using Microsoft.Win32;
using Dazzle.Model;

namespace Dazzle.Launcher
{
	/// <summary>
	/// Within a published desktop, the name of that desktop is the value PublishedName of
	/// HKCU\Software\Obrotro\Dazzle; the desktop must not be started from within itself.
	/// </summary>
	public class PassthroughHelper : IPassthroughHelper
	{
		public string PublishedAppName
		{
			get
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle"))
					return key == null ? null : key.GetValue("PublishedName") as string;
			}
		}

		public bool IsPassthroughClient
		{
			get { return PublishedAppName != null; }
		}

		public bool IsAppLaunchAllowed(string internalName)
		{
			string publishedAppName = PublishedAppName;
			return publishedAppName == null || internalName != publishedAppName;
		}
	}
}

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
			get { return Config.GetString("PublishedName", null); }
		}

		public bool IsPassthroughClient
		{
			// The client counts as passthrough only when the PublishedName value exists.
			get { return PublishedAppName != null; }
		}

		public bool IsAppLaunchAllowed(string internalName)
		{
			string publishedAppName = PublishedAppName;
			// Outside a published desktop every launch is allowed. The name comparison is
			// case-sensitive.
			return publishedAppName == null || internalName != publishedAppName;
		}
	}
}

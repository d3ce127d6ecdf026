/*
 * Sets and clears per-user file type associations under HKCU\Software\Classes.
 */
using Microsoft.Win32;

namespace Dazzle.Install.Env {
	public static class InstallUtils {
		private const string ClassesKey = @"Software\Classes\";

		public static void RemoveDefaultFileTypeAssociation(string ext) {
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ClassesKey + ext, true)) {
				if (key != null) {
					// Only the default value is removed, so the extension points nowhere. A
					// missing key or value is ignored.
					key.DeleteValue("", false);
				}
			}
		}

		/// <summary>
		/// Makes the shortcut the default handler of the file type, through the progid DazzleDefaultFTA&lt;ext&gt;.
		/// </summary>
		public static void CreateDefaultFileTypeAssociation(string ext, string shortcutPath) {
			string progId = "DazzleDefaultFTA" + ext;
			using (RegistryKey command = Registry.CurrentUser.CreateSubKey(ClassesKey + progId + @"\shell\open\command")) {
				// The shortcut path is quoted and followed by "%1", as in "C:\a b.lnk" "%1". This
				// keeps a path with spaces whole and passes the file being opened.
				command.SetValue("", "\"" + shortcutPath + "\" \"%1\"");
			}
			// The progid is written before the extension names it, so the extension never points
			// to a progid that does not exist.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassesKey + ext)) {
				key.SetValue("", progId);
			}
		}
	}
}

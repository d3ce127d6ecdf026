/*
 * Reads GoToMeeting install details from the current user's registry: the active version number
 * under the vendor key, whether the uninstall key exists, and the uninstall command split into an
 * executable path and arguments. Parsing tokenizes the command, then rejoins the leading tokens
 * whenever the joined text names an existing file, so an unquoted path containing spaces still
 * resolves to one filename.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Dazzle.DB;

namespace Dazzle.Launcher
{
	public static class GoToMeetingRegistrySettings
	{
		private const String GO_TO_MEETING_INSTALL_REGISTRY_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GoToMeeting";
		private const String GO_TO_MEETING_REGISTRY_KEY        = @"Software\Obrotro\GotoMeeting";
		private const String GO_TO_MEETING_ACTIVE_VERSION_REG_VALUE_NAME = @"ActiveVersion";

		public static int GetActiveVersion()
		{
			int latest_version = 0;
			using (var subKey = Registry.CurrentUser.OpenSubKey(GoToMeetingRegistrySettings.GO_TO_MEETING_REGISTRY_KEY)) {
				if (subKey != null) {
					// A missing value yields the default 0, which the launcher reads as no active
					// version and then keeps the uninstall directory.
					latest_version = (int) subKey.GetValue(GoToMeetingRegistrySettings.GO_TO_MEETING_ACTIVE_VERSION_REG_VALUE_NAME, 0);
					Tracer.Launch.Trace("Looked for ActiveVersion of GTM from reg  {0}", latest_version);
				}
			}
			return latest_version;
		}

		public static Boolean IsGoToMeetingExecutableInstalled()
		{
		    using (var subKey = Registry.CurrentUser.OpenSubKey(GoToMeetingRegistrySettings.GO_TO_MEETING_INSTALL_REGISTRY_KEY))
		    {
		        return subKey != null;
		    }
		}
	
		/// <summary>
		/// Returns the parsed UninstallProgram from the GTM registry entry,
		/// or null if there is no GTM install registry key.
		/// </summary>
		public static ExecutableData GetUninstallProgram()
		{
			var uninstallString = GetUninstallString();
			return uninstallString != null ? ParseUninstallString(uninstallString) : null;
		}

		private static String GetUninstallString()
		{
			using (var subKey = Registry.CurrentUser.OpenSubKey(GoToMeetingRegistrySettings.GO_TO_MEETING_INSTALL_REGISTRY_KEY))
			{
				if (subKey == null) {
					return null;
				}
				// A missing or non-string value gives null here, which GetUninstallProgram passes
				// on as null.
				return subKey.GetValue("UninstallString") as String;
			}
		}

		/// <summary>
		/// Parses the uninstall string from its format into 
		/// ExecutableData that contains the filename and 
		/// arguments. Handles quotations for values containing spaces.
		/// </summary>
		private static ExecutableData ParseUninstallString(String uninstallString)
		{
			var splitValues = new List<String>(Utils.Tokenize(uninstallString));

			// Check if the first item is a complete path
			if (splitValues.Count > 1)
			{
				String potentialExe = (splitValues[0] + " " + splitValues[1]);
				if (File.Exists(potentialExe))
				{
					splitValues[0] = potentialExe;
					splitValues.RemoveAt(1);
				}
			}

			// Runs on the possibly already merged list, so a first merge followed by this one lets
			// a path span more tokens.
			if (splitValues.Count > 2)
			{
				String potentialExe2 = (splitValues[0] + " " + splitValues[1] + " " + splitValues[2]);
				if (File.Exists(potentialExe2))
				{
					splitValues[0] = potentialExe2;
					splitValues.RemoveAt(1);
					splitValues.RemoveAt(1);
				}
			}

			// The first token becomes the filename and everything after it stays in the argument
			// list.
			var executable = splitValues[0];
			splitValues.RemoveAt(0);

			// "/silent" is appended at the end only when not already present, so it never appears
			// twice.
			if (!(splitValues.Contains("/silent")))
				splitValues.Add("/silent");

			Tracer.Launch.Trace("UninstallString: {0}", uninstallString);
			Tracer.Launch.Trace("Parsed uninstall exec: {0}", executable);

			return new ExecutableData() { ArgumentList = splitValues, Filename = executable};
		}

	}

	/// <summary>
	/// Holds a parsed command: a filename plus an argument list that GetArgumentString joins back
	/// through Utils.ToArgList.
	/// </summary>
	public class ExecutableData
	{
		public String Filename { get; set; }
		
		public IList<String> ArgumentList { get; set; } 

		public String GetArgumentString()
		{
			return Utils.ToArgList(this.ArgumentList);
		}
	}
}

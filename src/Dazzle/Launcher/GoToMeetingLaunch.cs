using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Dazzle.DB;

namespace Dazzle.Launcher
{
	public static class GoToMeetingLaunch
	{
		private const String GO_TO_MEETING_EXECUTABLE     = "g2mstart.exe";

		/// <summary>
		/// Returns Error both when the executable is not found and when it cannot be started.
		/// </summary>
		internal static LaunchResult Launch(String cmdline)
		{
			var goToMeetingFilename = GetGoToMeetingExecutableFilename();

			if (goToMeetingFilename == null)
			{
				return LaunchResult.Error;
			}

			if (!TryRunExecutable(goToMeetingFilename, cmdline))
			{
				return LaunchResult.Error;
			}

			return LaunchResult.Success;
		}

		/// <summary>
		/// Finds the program directory from the uninstall entry in the registry, moved to the
		/// active version directory when the registry names one, and looks for the
		/// executable there.
		/// </summary>
		/// <returns>The name of the executable or 'null' if it was not found.</returns>
		private static String GetGoToMeetingExecutableFilename()
		{
			try {
				// A null directory makes Path.Combine throw; the catch then returns null.
				string programdirectory = GetGoToMeetingDirectory();

				var executableCandidate = Path.Combine(programdirectory, GO_TO_MEETING_EXECUTABLE);

				return File.Exists(executableCandidate) ? executableCandidate : null;
			} catch (Exception e) {
				Tracer.Launch.Error(e, "Error while finding GTM executable name");
				return null;
			}
		}

		private static string GetGoToMeetingDirectory()
		{
			// Null when there is no uninstall entry or it has no file name.
			var directory = GetCachedGoToMeetingExecutableDirectory();
			if (directory == null) return null;
			return UpdateVersionInGoToMeetingDirectory(directory);
		}

		/// <summary>
		/// Extracts the path to the executable directory
		/// from the cached UninstallString in the registry
		/// </summary>
		private static string GetCachedGoToMeetingExecutableDirectory()
		{
			ExecutableData data = GoToMeetingRegistrySettings.GetUninstallProgram();

			if (data == null || String.IsNullOrEmpty(data.Filename))
			    return null;
			
			// We need to update the GTM version	
			return Path.GetDirectoryName(data.Filename);
		}


		/// <summary>
		/// Updates the GoToMeeting directory. The directory of g2mstart.exe may not be
		/// the latest, as it is installed to a directory with the version number. The
		/// latest version directory can be found from the registry. Returns the updated path.
		/// If the registry does not contain the version or the version cannot be found, then
		/// returns the original directory unchanged.
		/// </summary>
		/// <returns>The updated directory</returns>
		/// <param name="programdirectory">The unchanged directory</param>
		private static string UpdateVersionInGoToMeetingDirectory(String programdirectory)
		{
			int latest_version = GoToMeetingRegistrySettings.GetActiveVersion();

			// Registry lookup failed
			if (IsVersionLookUpFailed(latest_version))
				return programdirectory;

			// Replaces the last folder with the version: ...\GoToMeeting\5000 with ActiveVersion
			// 6123 gives ...\GoToMeeting\6123.
			return Path.Combine(Path.GetDirectoryName(programdirectory), latest_version.ToString());
		}

		private static bool IsVersionLookUpFailed(int version)
		{
			// GetActiveVersion gives 0 when the key or value is missing, so 0 means "keep the
			// directory".
			return version == 0;
		}

		private static bool TryRunExecutable(String goToMeetingFilename, String cmdline)
		{
			Tracer.Launch.Trace("Start GotoMeeting at {0}", goToMeetingFilename);

			try {
					// Process.Start returns null when no new process was started; that counts as
					// failure.
					using (var process = Process.Start(goToMeetingFilename, cmdline))
						return process != null;
			} catch (Exception e) {
				Tracer.Launch.Error(e, "Failed to launch");
				return false;
			}
		}
	}
}

using System;
using System.Diagnostics;
using System.IO;
using Dazzle.DB;

namespace Dazzle.LaunchUtils
{
	/// <summary>
	/// Reads and writes ICA files and starts the ICA client on them.
	/// </summary>
	public static class ICALaunchUtils
	{
		private const string INITIAL_PROGRAM = "InitialProgram=";

		/// <summary>
		/// The published name that the ICA file starts (its InitialProgram without the '#'), or null.
		/// </summary>
		public static string GetInternalNameFromICAFileContent(string icaFileContent)
		{
			// Splitting on '\n' and then trimming handles both LF and CRLF files. Null content
			// throws.
			foreach (string line in icaFileContent.Split('\n'))
			{
				string entry = line.Trim();
				// The first InitialProgram line wins: "InitialProgram=#App" gives "App".
				if (entry.StartsWith(INITIAL_PROGRAM, StringComparison.OrdinalIgnoreCase))
					return entry.Substring(INITIAL_PROGRAM.Length).TrimStart('#');
			}
			return null;
		}

		/// <summary>
		/// Writes the ICA file (with the command line, when there is one) to a new temporary file
		/// and returns the ICA client's arguments for it.
		/// </summary>
		public static string GenerateLaunchFile(string icaFileContent, string cmdline, out string icaFilePath)
		{
			// A fresh GUID name for each launch, so concurrent launches never share a file. The
			// file is not deleted here.
			icaFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ica");
			string content = icaFileContent;
			// Trailing line breaks are cut first, so no blank line comes before the added
			// LongCommandLine.
			if (!string.IsNullOrEmpty(cmdline))
				content = content.TrimEnd('\r', '\n') + "\nLongCommandLine=" + cmdline + "\n";
			File.WriteAllText(icaFilePath, content);
			// Quoted so that a temp path with spaces stays one argument.
			return "\"" + icaFilePath + "\"";
		}

		public static void LaunchViaFile(string icaFilePath, string cmdline, string url)
		{
			Tracer.Launch.Trace("Start the ICA client on {0} from {1}", icaFilePath, url);
			// The process object is disposed at once; the launch is not awaited. url is only
			// traced.
			Process.Start(new ProcessStartInfo(Config.ObrotroICAPath, cmdline) { UseShellExecute = false }).Dispose();
		}
	}
}

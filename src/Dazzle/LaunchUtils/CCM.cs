/*
 * Runs the ICA client as a child process with session options, waits for it to finish and returns
 * its exit code. It returns -1 when the client could not be run.
 */
using System;
using System.Diagnostics;
using Dazzle.DB;

namespace Dazzle.LaunchUtils
{
	/// <summary>
	/// Session control through the ICA client: each call returns the client's exit code (0 = done).
	/// </summary>
	public static class CCM
	{
		public static int DisconnectAllSessions(string icaClientPath)
		{
			return Run(icaClientPath, "-disconnect");
		}

		public static int DisconnectUserSessions(string icaClientPath, string username, string domain)
		{
			// The user and domain are passed as separate items for Utils.ToArgList to join.
			return Run(icaClientPath, Utils.ToArgList(new[] { "-disconnect", "-user", username, "-domain", domain }));
		}

		public static int LogoffAllSessions(string icaClientPath)
		{
			return Run(icaClientPath, "-logoff");
		}

		private static int Run(string icaClientPath, string arguments)
		{
			try
			{
				using (Process process = Process.Start(new ProcessStartInfo(icaClientPath, arguments) { UseShellExecute = false }))
				{
					// The calling thread blocks until the client exits.
					process.WaitForExit();
					return process.ExitCode;
				}
			}
			catch (Exception e)
			{
				Tracer.Launch.Error(e, "Could not run the ICA client {0}", icaClientPath);
				// A failure to start is traced and reported as -1 instead of being thrown.
				return -1;
			}
		}
	}
}

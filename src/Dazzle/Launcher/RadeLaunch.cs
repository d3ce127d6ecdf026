/*
 * Starts a streamed application by running the client at Config.ObrotroRadeProg. Offline launches
 * use the profile and initial application recorded locally. Online launches first connect to the
 * package share, then pass the remote package location. Both return MissingSoftware first when the
 * client file is absent, and both put any application command line after the client's own
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using Dazzle.DB;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Dazzle.Streaming;

namespace Dazzle.Launcher
{
	/// <summary>
	/// Starts streamed applications with the streaming client: offline from the local package,
	/// online from the package on the store's share.
	/// </summary>
	public static class RadeLaunch
	{
		public static LaunchResult LaunchOffline(string rid, string appCommandLine)
		{
			if (!File.Exists(Config.ObrotroRadeProg))
				return LaunchResult.MissingSoftware;

			string profile, initialApp, friendlyName;
			if (!RadeUtils.GetOfflineAppData(rid, out profile, out initialApp, out friendlyName))
			{
				Tracer.Launch.Trace("{0} is not downloaded for offline use", rid);
				return LaunchResult.NotDownloaded;
			}
			return Start(new[] { profile, initialApp }, appCommandLine);
		}

		public static LaunchResult LaunchOnline(IProvider store, string id, string obrotroId, string appCommandLine)
		{
			if (!File.Exists(Config.ObrotroRadeProg))
				return LaunchResult.MissingSoftware;

			// An explicit obrotroId is used as given. Otherwise the rid is built from the store's
			// ID and the resource id.
			string rid = obrotroId ?? ResourceUtils.RIDFromParts(store.ID, id);
			if (!RadeUtils.ConnectToPackageShare(rid, true, false))
				return LaunchResult.CouldNotContactStore;
			return Start(new[] { RadeUtils.GetRemotePackageLocation(rid) }, appCommandLine);
		}

		private static LaunchResult Start(string[] args, string appCommandLine)
		{
			string arguments = Utils.ToArgList(args);
			if (!string.IsNullOrEmpty(appCommandLine))
				arguments += " " + appCommandLine;
			Tracer.Launch.Trace("Start the streaming client with {0}", arguments);
			try
			{
				// The process is not waited for: its handle is released at once, and Success means
				// only that the process started.
				Process.Start(new ProcessStartInfo(Config.ObrotroRadeProg, arguments) { UseShellExecute = false }).Dispose();
				return LaunchResult.Success;
			}
			catch (Exception e)
			{
				Tracer.Launch.Error(e, "Failed to start the streaming client");
				return LaunchResult.Error;
			}
		}
	}
}

using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Dazzle.DB;
using Dazzle.LaunchUtils;
using Dazzle.Model;

namespace Dazzle.Launcher
{
	/// <summary>
	/// Is responsible for launching an ICA. This involves 
	/// getting the ICA file from the store and then locating 
	/// and running the ICA runner. 
	/// 
	/// Also handles retrying the launch request in case 
	/// of connection failures. 
	/// </summary>
	internal static class ICARunner
	{
		private static readonly TimeSpan LAUNCH_DIALOG_DELAY = TimeSpan.FromSeconds(3);

		// ICA parameters to be added when is it request for pre launch.
		private const string ICA_PARAMETER_HIDE_STATUS_INDICATOR="HideStatusIndicator=1";
		private const string ICA_PARAMETER_INITIAL_PROGRAM="InitialProgram";

		private const int  RESOURCE_UNAVAILABLE_MAX_ATTEMPTS   = 5;
		private const int  RESOURCE_UNAVAILABLE_RETRY_WAIT_SECONDS   = 2;

		internal static LaunchResult Launch(IProvider store, IGlobalState state, String resourceId, String obrotroId,
			String cmdline, Program.ReconnectAction icaReconnectAction, bool isRequestForPreLaunch)
		{
			// This runs before contacting the store, so a missing client gives MissingSoftware
			// without sending a request.
			if ((Config.ICALaunchMethod == ICALaunchMethod.None) ||
			    (!File.Exists(Config.ObrotroICAPath)))
			{
				Tracer.Launch.CallCompletedWithError("ICAClient not avaiable");
				return LaunchResult.MissingSoftware;
			}

		    IICAProvider icastore = store as IICAProvider;
			if(icastore == null)
            {
                Tracer.Launch.CallCompletedWithError("Provider is not an ICA Provider");
                return LaunchResult.Error;
            }

			String icafile;
			using (var launchProgressUI = new LaunchProgressUI(obrotroId))
			{
				String url;
				Tracer.Launch.Trace(TraceKind.LaunchDebug, "Get ica file for '{0}' within timeout {1}", obrotroId, store.Settings.LaunchTimeout);

				try
				{
					icafile = GetICAFileRetryLoop(icastore, resourceId, launchProgressUI, out url, isRequestForPreLaunch, store.Settings.LaunchTimeout);
					// The progress dialog appears only after the file is obtained, and never for a
					// pre-launch request.
					if(!isRequestForPreLaunch)
					    launchProgressUI.Show();
				}
				catch (CommsError e)
				{
					Tracer.Launch.CallCompletedWithError(e, "Got Comms Error");
					
					// Cancellation is checked before the other flags so that a cancelled launch is
					// never reported as a store or certificate failure.
					if(launchProgressUI.Cancelled || e.WasCancelled)
					{
						Tracer.Launch.Trace("Launch cancelled by user");
						return LaunchResult.Cancelled;
					}

					if (e.WasCertificateError)
					{
						return LaunchResult.CertificateError;
					}
					
					if (e.ShowAsCouldNotContactStore)
					{
						return LaunchResult.CouldNotContactStore;
					}

					if (e.WasAppRemoved)
					{
						return LaunchResult.AppRemoved;
					}

					if (e.IsSessionLimitExceeded)
                    {
                        return LaunchResult.SessionLimitExceeded;
                    }

					return LaunchResult.Error;
					
				}
				catch (Exception e)
				{
					Tracer.Launch.CallCompletedWithError(e, "Failed to get ICA file");
					return LaunchResult.Error;
				}

				// The user can cancel while the file is being fetched, so this is checked again
				// after the loop.
				if(launchProgressUI.Cancelled)
				{
					Tracer.Launch.CallCompletedWithError("Launch cancelled by user");
					return LaunchResult.Cancelled;
				}

				if (icaReconnectAction != null) 
				{
					// Check current session to see if app can, or should be launched.
					var name = ICALaunchUtils.GetInternalNameFromICAFileContent(icafile);
					// The passthrough check runs before any reconnect attempt, so a refused app
					// never triggers one.
					if(!state.PassthroughHelper.IsAppLaunchAllowed(name))
					{
						var msg = string.Format("Connection to {0} has been aborted because it a connection to the current session.", name);
						Tracer.Launch.Trace(msg);
						return LaunchResult.PassthroughClientError;
					}

					// Attempt to reconnect
					ReconnectStatus status;
					try
					{
						status = icaReconnectAction(store, name);
					}
					catch (Exception e)
					{
						// Other reconnect attempts may still succeed.
						Tracer.Launch.Trace(TraceKind.LaunchDebug, "Reconnect Launch failed {0}", e.Message);
						Tracer.Launch.Error(e, "Exception detail");
						// Failed matches none of the checks below, so the launch goes on to start
						// a new session.
						status = ReconnectStatus.Failed;
					}

					if(status == ReconnectStatus.Error)
					{
						Tracer.Launch.Trace("Reconnect triggered abort");
						return LaunchResult.Error;
					} 
					else if (status == ReconnectStatus.Cancelled)
					{
						Tracer.Launch.Trace("Reconnect triggered abort");
						return LaunchResult.Cancelled;
					}

					if(status == ReconnectStatus.Connected)
					{
						Tracer.Launch.Trace("Reconnect found app. abort launch but treat as success");
						return LaunchResult.Success;
					}
				}

				string icaFilePath;
				// From here on, cmdline holds the generated command line, not the caller's value.
				cmdline = ICALaunchUtils.GenerateLaunchFile(icafile, cmdline, out icaFilePath);

				// Checked again because generating the launch file happens after the previous
				// cancellation check.
				if(launchProgressUI.Cancelled)
				{
					Tracer.Launch.CallCompletedWithError("Launch cancelled by user");
					return LaunchResult.Cancelled;
				}

				try
				{
					ICALaunchUtils.LaunchViaFile(icaFilePath, cmdline, url);
				}
				catch (Exception e) 
				{
					Tracer.Launch.CallCompletedWithError(e, "Error launching the ICA file");
					return LaunchResult.Error;
				}

				launchProgressUI.Delay = LAUNCH_DIALOG_DELAY;
				return LaunchResult.Success;
			}
		}

		/// <summary>
		/// Requests the ICA file from the store until the launch timeout runs out. Retries when the store asks
		/// for a retry, and a limited number of times when the resource is reported unavailable. For a pre-launch
		/// request, adds the parameter that hides the status indicator.
		/// </summary>
		/// <returns>The contents of the ICA file</returns>
		private static String GetICAFileRetryLoop(IICAProvider icastore, String resourceId, LaunchProgressUI launchProgressUI,
			out String url, bool isRequestForPreLaunch, TimeSpan LaunchTimeout)
		{
			Tracer.Launch.Trace(TraceKind.LaunchDebug, "GetICAFileRetryLoop: starting, timeout is {0}", LaunchTimeout);
		
			DateTime endTime = DateTime.Now + LaunchTimeout;
			// Starts at 1 because the first request counts as an attempt. With a limit of 5 there
			// are at most 4 ResourceUnavailable retries, logged as attempts 2 to 5.
			int resourceUnavailableAttempts =1;

			RetryException retry = new RetryException {retryKey = null, retrySpan = TimeSpan.FromSeconds(0)};
 			
			// The pending wait is counted against the deadline, so no retry starts if its wait
			// would end after the timeout. The first pass waits zero seconds. If LaunchTimeout is
			// zero or negative, no request is made and the timeout error below is thrown.
			while (DateTime.Now + retry.retrySpan < endTime)
			{
				Thread.Sleep(retry.retrySpan);

				if (launchProgressUI.Cancelled)
				{
					throw new CommsError(icastore, "Launch cancelled");
				}

				try
				{
					var icafilecontent = icastore.GetICAFile(resourceId, retry.retryKey, true, out url, isRequestForPreLaunch);
					
					// Add parameters to hide capture resource warning.
					if (isRequestForPreLaunch)
					{
						int parameter_start=-1;
						if ((parameter_start=icafilecontent.IndexOf(ICA_PARAMETER_INITIAL_PROGRAM)) != -1)
						{
							StringBuilder icaParameters=new StringBuilder();
							// The character just before InitialProgram is dropped and replaced by
							// "\n". For example, "A=1\nInitialProgram=x" with the match at 4
							// becomes "A=1\nHideStatusIndicator=1\nInitialProgram=x".
							icaParameters.Append(icafilecontent.Substring(0, parameter_start-1)).Append("\n");
							icaParameters.Append(ICA_PARAMETER_HIDE_STATUS_INDICATOR).Append("\n");
							icaParameters.Append(icafilecontent.Substring(parameter_start, icafilecontent.Length - parameter_start));
							return icaParameters.ToString();
						}
					}
					// If InitialProgram is not found, pre-launch content is returned unchanged.
					return icafilecontent;
				}
				catch (RetryException e)
				{
					// The store's exception supplies both the wait before the next request and the
					// key to send with it.
					retry = e;
				}
				catch (CommsError e)
				{
					if (e.ErrorId == "ResourceUnavailable" && resourceUnavailableAttempts < RESOURCE_UNAVAILABLE_MAX_ATTEMPTS)
					{
						// Status code indicates resource unavailable, and we have not exceeded our retry limit. The most common reason for
						// this error is an app being deleted after Dazzle queries it from the storefront, but before the launch request occurs.
						// However, the error can also occur if the application sheared resource requires a purge and creation sequence to
						// ensure successful session sharing. When that happens, we may have replicated a store-front bug wherein app deletion
						// messages are emitted to web receiver clients that left the application visible.
						//
						// Because the error is likely due to a purge and recreation sequence, we wait a few seconds and retry the application
						// launch. Often, the error occurs during a recreation event, and after the delay, the app re-becomes available.
						//
						// In the case where the app was actually deleted, the delay followed by retry will generate a RADE error
						// after the storefront is done servicing the recreation event.
						resourceUnavailableAttempts++;
						Tracer.Launch.Trace(TraceKind.LaunchDebug, "GetICAFileRetryLoop: retrying due to possible bogus ResourceUnavailable error");
						Log.Write(EventLogEntryType.Warning, "Retrying application launch due to possible transient ResourceUnavailable error. Attempt {0} of {1}. Application id: {2}", resourceUnavailableAttempts, RESOURCE_UNAVAILABLE_MAX_ATTEMPTS, resourceId);
						// This is a fresh object, so the next request goes out without the retry
						// key from any earlier store retry.
						retry = new RetryException(){retrySpan = TimeSpan.FromSeconds(RESOURCE_UNAVAILABLE_RETRY_WAIT_SECONDS)};
					}
					else 
					{
						// Only the exhausted ResourceUnavailable case is written to the event log.
						// Every other CommsError is rethrown without a log entry.
						if (resourceUnavailableAttempts >= RESOURCE_UNAVAILABLE_MAX_ATTEMPTS)
						{
							Log.Write(EventLogEntryType.Error, "Application launch failed due ResourceUnavailable error. Exceeded max attempts. Application id: {0}", resourceId);
						}
						throw;
					}
				}

				Tracer.Launch.Trace(TraceKind.LaunchDebug, "GetICAFileRetryLoop: retrying in {0}", retry.retrySpan);
			}

			Tracer.Launch.Trace(TraceKind.LaunchDebug, "GetICAFileRetryLoop timed out after {0}", LaunchTimeout);
			throw new CommsError(icastore,"Timed out", CredentialsFailure.AnotherError, null, true);
		}
	}
}

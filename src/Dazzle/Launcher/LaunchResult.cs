/*
 * Outcomes of an attempt to start an application.
 */
namespace Dazzle.Launcher
{
	public enum LaunchResult
	{
		/// <summary>
		/// Startup.Main returns this value as the exit code, so Success gives 0.
		/// </summary>
		Success,
		Error,
		Cancelled,
		MissingSoftware,
		CertificateError,
		CouldNotContactStore,
		CouldNotFindStore,
		AppRemoved,
		SessionLimitExceeded,
		PassthroughClientError,
		NoCredentials,
		NotDownloaded,
	}
}

/*
 * An exception for a failed exchange with a store. It carries flags that let callers pick which
 * outcome to report, such as a certificate error or a removed application.
 */
using System;

namespace Dazzle.Model {
	/// <summary>
	/// A failure to talk with a store.
	/// </summary>
	public class CommsError : Exception {
		public CommsError(object source, string message)
			: this(source, message, CredentialsFailure.None, null, false) {
		}

		public CommsError(object source, string message, CredentialsFailure credentialsProblem, Exception inner, bool showAsCouldNotContactStore)
			: base(message, inner) {
			// Only the source's text is kept, through ToString. A null source leaves Source null.
			Source = source == null ? null : source.ToString();
			CredentialsProblem = credentialsProblem;
			ShowAsCouldNotContactStore = showAsCouldNotContactStore;
		}

		public bool WasCancelled { get; set; }
		public CredentialsFailure CredentialsProblem { get; set; }
		public bool WasCertificateError { get; set; }
		public bool ShowAsCouldNotContactStore { get; set; }
		public bool WasAppRemoved { get; set; }
		public bool IsSessionLimitExceeded { get; set; }
		public string ErrorId { get; set; }
	}
}

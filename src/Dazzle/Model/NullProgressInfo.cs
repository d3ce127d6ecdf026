/*
 * Provides one shared IProgressInfo for resources that have no job. It reports 0 percent, no
 * progress and no error, and ignores every command and every dump request.
 */
using System.ComponentModel;
using System.Xml;

namespace Dazzle.Model {
	/// <summary>
	/// The progress of a resource that has no job: nothing happens.
	/// </summary>
	public sealed class NullProgressInfo : IProgressInfo {
		/// <summary>
		/// The constructor is private, so Singleton is the only instance and callers can compare
		/// against it by reference.
		/// </summary>
		public static readonly NullProgressInfo Singleton = new NullProgressInfo();

		private NullProgressInfo() {
		}

		/// <summary>
		/// The accessors are empty, so subscriptions are dropped; none of the values ever change,
		/// so there would be nothing to notify anyway.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

		/// <summary>
		/// Reports DB, the only JobType declared, even though no job runs.
		/// </summary>
		public JobType Job { get { return JobType.DB; } }
		public double Percentage { get { return 0.0; } }
		public bool InProgress { get { return false; } }
		public ProgressErrorType ErrorType { get { return ProgressErrorType.NoError; } }

		public void CancelAllErrors() {
		}

		public void Retry() {
		}

		public void Cancel() {
		}

		public void CancelAllErrorsStatusOnly() {
		}

		public void DbDumpChild(XmlElement parent, string options) {
		}

		public void DbDumpSelf(XmlElement e, string options) {
		}
	}
}

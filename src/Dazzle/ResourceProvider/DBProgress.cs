/*
 * Turns a resource's subscription state into a two-step progress report for the DB job. While the
 * resource is logically subscribed, it reports in progress at 50 percent; otherwise it reports
 * idle at 0. Changes come only from the resource's PropertyChanged events, and each setter raises
 * its own PropertyChanged only when its value actually changes. The cancel, retry and error
 * members do nothing, and the dump methods write the three values into XML.
 */
using System;
using System.ComponentModel;
using System.Xml;

using Dazzle.Model;

namespace Dazzle.ResourceProvider {
	public class DBProgress : IProgressInfo {
		private double percentage;
		private bool inProgress;

		public DBProgress(IResource r) {
			// The state is not read here, so Percentage and InProgress keep their defaults of 0
			// and false until the resource first raises PropertyChanged.
			r.PropertyChanged += r_PropertyChanged;
		}

		/// <summary>
		/// Any property change on the resource re-evaluates the state, not only changes to State;
		/// the setters' equality checks stop repeated events from re-notifying listeners.
		/// </summary>
		void r_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			IResource res = sender as IResource;
			if(res.State.IsLogicallySubscribed()) {
				InProgress = true;
				Percentage = 50.0;
			} else {
				InProgress = false;
				Percentage = 0.0;
			}

		}

		public JobType Job {
			get { return JobType.DB; }
		}

		public double Percentage {
			get { return percentage; }
			set {
				if (percentage != value) {
					percentage = value;
					if (PropertyChanged != null)
						PropertyChanged(this, new PropertyChangedEventArgs("Percentage"));
				}
			}
		}

		public bool InProgress {
			get { return inProgress; }
			set {
				if (inProgress != value) {
					inProgress = value;
					if (PropertyChanged != null)
						PropertyChanged(this, new PropertyChangedEventArgs("InProgress"));
				}
			}
		}

		public ProgressErrorType ErrorType {
			get { return ProgressErrorType.NoError; }
		}

		public void CancelAllErrors() {
		}

		public void Retry() {
		}


		public void Cancel() {
		}

		public void CancelAllErrorsStatusOnly() {
		}

		public event PropertyChangedEventHandler PropertyChanged;

		#region IDbDump Members

		public void DbDumpChild(XmlElement parent, string options) {
			XmlElement me = Utils.AppendChild(parent, "DBProgress");
			DbDumpSelf(me, options);
		}

		public void DbDumpSelf(XmlElement e, string options) {
			try {
				Utils.AppendChild(e, "Percentage").InnerText = Percentage.ToString();
				Utils.AppendChild(e, "Job").InnerText = Enum.GetName(typeof(JobType), Job);
				Utils.AppendChild(e, "InProgress").InnerText = InProgress.ToString();
			} catch (Exception e2) {
				// A failure while reading a value is recorded as an Exception element instead of
				// propagating, so the dump still completes; elements appended before the failure
				// stay.
				Utils.AppendChild(e, "Exception").InnerText = e2.Message;
			}
		}

		#endregion
	}
}

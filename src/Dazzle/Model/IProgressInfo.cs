/*
 * Reports a job's progress, notifies changes through PropertyChanged and writes itself to XML;
 * NullProgressInfo is the implementation that does nothing.
 */
using System.ComponentModel;

namespace Dazzle.Model {
	public interface IProgressInfo : INotifyPropertyChanged, IDbDump {
		JobType Job { get; }
		double Percentage { get; }
		bool InProgress { get; }
		ProgressErrorType ErrorType { get; }

		void CancelAllErrors();
		void Retry();
		void Cancel();
		void CancelAllErrorsStatusOnly();
	}
}

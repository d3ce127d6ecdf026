using System;
using System.Diagnostics;

namespace Dazzle.DB {
	public static class Log {
		/// <summary>
		/// Writes the message to the event log (source "Dazzle"), when it can, and to the trace.
		/// </summary>
		public static void Write(EventLogEntryType type, string format, params object[] args) {
			string message = TraceModule.Format(format, args);
			// WriteEntry throws when the source cannot be used or created. The message still
			// reaches the trace below.
			try {
				EventLog.WriteEntry("Dazzle", message, type);
			} catch (Exception) {
			}
			System.Diagnostics.Trace.WriteLine("EventLog " + type + ": " + message);
		}
	}
}

/*
 * Provides named trace channels, each writing one line per call to System.Diagnostics.Trace,
 * prefixed with the channel name. A Block call writes an Enter line at once and the matching Leave
 * line when the returned object is disposed, so it pairs with a using statement. The
 * CallCompletedWithError overloads also mark the current thread's call as failed in
 * ProblemReporter.
 */
using System;
using System.Xml;

namespace Dazzle.DB {
	/// <summary>
	/// A trace channel: each call writes one line "module: text" to System.Diagnostics.Trace.
	/// </summary>
	public class TraceModule {
		private readonly string name;

		public TraceModule(string name) {
			this.name = name;
		}

		internal static string Format(string format, object[] args) {
			// Without arguments the text is not formatted, so "{x}" prints literally instead of
			// throwing FormatException. With arguments, ("{0} ok", 3) gives "3 ok".
			return args == null || args.Length == 0 ? format : string.Format(format, args);
		}

		private void Write(string text) {
			System.Diagnostics.Trace.WriteLine(name + ": " + text);
		}

		public void Trace(string format, params object[] args) {
			Write(Format(format, args));
		}

		public void Trace(TraceKind kind, string format, params object[] args) {
			Write(kind + " " + Format(format, args));
		}

		public void Trace(TraceKind kind, XmlDocument doc, string title) {
			Write(kind + " " + title + " " + doc.OuterXml);
		}

		public IDisposable Block(string format, params object[] args) {
			return Block(TraceKind.Info, format, args);
		}

		public IDisposable Block(TraceKind kind, string format, params object[] args) {
			string text = Format(format, args);
			Write("Enter " + text);
			// The formatted text is captured once, so the Leave line repeats exactly what the
			// Enter line showed.
			return new BlockEnd(this, text);
		}

		public void Error(string format, params object[] args) {
			Write("Error " + Format(format, args));
		}

		public void Error(Exception e, string format, params object[] args) {
			Write("Error " + Format(format, args) + ": " + e);
		}

		public void UninterestingError(Exception e, string message) {
			Write("Ignored error " + message + ": " + e.Message);
		}

		public void NetworkError(Exception e, string message) {
			Write("Network error " + message + ": " + e.Message);
		}

		public void CallCompletedWithError(string message) {
			Error(message);
			ProblemReporter.NoteError();
		}

		public void CallCompletedWithError(Exception e, string format, params object[] args) {
			Error(e, format, args);
			ProblemReporter.NoteError();
		}

		private sealed class BlockEnd : IDisposable {
			private readonly TraceModule module;
			private readonly string text;

			public BlockEnd(TraceModule module, string text) {
				this.module = module;
				this.text = text;
			}

			public void Dispose() {
				module.Write("Leave " + text);
			}
		}
	}
}

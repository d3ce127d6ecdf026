using System;

namespace Dazzle.DB {
	/// <summary>
	/// Keeps whether the current call (on this thread) has failed, and traces its outcome when it completes.
	/// </summary>
	public static class ProblemReporter {
		/// <summary>
		/// ThreadStatic: each thread keeps its own pair of flags, both starting false.
		/// </summary>
		[ThreadStatic] private static bool errorNoted;
		[ThreadStatic] private static bool suppressed;

		public static void NoteError() {
			errorNoted = true;
		}

		public static void SuppressCallComplete() {
			suppressed = true;
		}

		public static void EnableCallComplete() {
			suppressed = false;
		}

		public static void CallComplete() {
			// While suppressed, errorNoted is kept, so the next CallComplete that runs still
			// reports it.
			if (suppressed) return;
			Tracer.Misc.Trace("Call completed {0}", errorNoted ? "with an error" : "successfully");
			errorNoted = false;
		}
	}
}

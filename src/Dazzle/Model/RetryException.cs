using System;

namespace Dazzle.Model {
	/// <summary>
	/// The store asks to repeat the request after retrySpan, with retryKey.
	/// </summary>
	public class RetryException : Exception {
		/// <summary>
		/// Public fields set by the thrower; no constructor fills them.
		/// </summary>
		public string retryKey;
		public TimeSpan retrySpan;
	}
}

/*
 * Wraps a WPF Dispatcher so that callers can run an action through it.
 */
using System;
using System.Windows.Threading;

namespace Dazzle.Model {
	public interface IDispatcherWrapper {
		Dispatcher DispatcherObject { get; }

		void Invoke(Action action);
	}
}

using System;
using System.Windows.Threading;
using Dazzle.Model;

namespace Dazzle.Launcher
{
	/// <summary>
	/// Runs actions on the thread of a dispatcher: directly when called there.
	/// </summary>
	public class DispatcherWrapper : IDispatcherWrapper
	{
		public DispatcherWrapper(Dispatcher dispatcher)
		{
			DispatcherObject = dispatcher;
		}

		public Dispatcher DispatcherObject { get; private set; }

		public void Invoke(Action action)
		{
			// On the dispatcher's own thread the action runs at once. Elsewhere the caller blocks
			// until the dispatcher has run it.
			if (DispatcherObject.CheckAccess())
				action();
			else
				DispatcherObject.Invoke(DispatcherPriority.Normal, action);
		}
	}
}

/*
 * Holds the shared state: resources, stores, the creating thread's dispatcher and the passthrough
 * checks. The store list is built last, and the factory receives this object.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dazzle.Model;
using Dazzle.ResourceProvider;

namespace Dazzle.Launcher
{
	/// <summary>
	/// The stores of the user (from the registry) and their resources.
	/// </summary>
	public class GlobalState : IGlobalState
	{
		public GlobalState()
		{
			Resources = new ObservableCollection<IResource>();
			// Binds to the dispatcher of the thread that runs the constructor.
			Dispatcher = new DispatcherWrapper(System.Windows.Threading.Dispatcher.CurrentDispatcher);
			PassthroughHelper = new PassthroughHelper();
			// GetProviders receives this partly built object, in which Resources, Dispatcher and
			// PassthroughHelper are already set.
			Providers = new ObservableCollection<IProvider>(ResourceUtils.GetProviders(this, false));
		}

		public IList<IResource> Resources { get; private set; }

		public IList<IProvider> Providers { get; private set; }

		public IDispatcherWrapper Dispatcher { get; private set; }

		public IPassthroughHelper PassthroughHelper { get; private set; }

		public IResource GetResourceById(string rid)
		{
			// A linear search; a rid that is not present gives null.
			return Resources.FirstOrDefault(r => r.RID == rid);
		}

		public IProvider GetProviderById(string id)
		{
			return Providers.FirstOrDefault(p => p.ID == id);
		}
	}
}

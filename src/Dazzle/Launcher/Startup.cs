using System;
using System.Linq;
using Dazzle.DB;
using Dazzle.Install.Env;
using Dazzle.Model;
using Dazzle.ResourceProvider;

namespace Dazzle.Launcher
{
	/// <summary>
	/// The start: loads the stores, refreshes their applications and launches what the command line asks for.
	/// </summary>
	public static class Startup
	{
		/// <summary>
		/// The main thread runs in a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			// Registered first, before any store state is created.
			ResourceUtils.RegisterProviderFactory(new StoreProviderFactory());
			GlobalState state = new GlobalState();
			RefreshProviders(state);
			// The launch result becomes the process exit code.
			return (int)Program.Launch(state, args, false, null, null, null);
		}

		/// <summary>
		/// Refreshes each store, from its cache when it has one, with its installed applications as the local resources.
		/// </summary>
		internal static void RefreshProviders(GlobalState state)
		{
			// Walks a copy, so the store list may change during a refresh.
			foreach (ProviderBase provider in state.Providers.ToList())
			{
				var local = Installer.InstalledApps
					.Where(app => app.ObrotroId.Contains("@@") && ResourceUtils.ProviderIdFromRID(app.ObrotroId) == provider.ID)
					.Select(app => (IResource)new LocalResource(provider, app.ObrotroId, SubscriptionState.Subscribed, app.DisplayName, null,
						app.DisplayIcon, null, app.RegistryKey, null, false, false, null))
					.ToList();
				try
				{
					provider.RefreshResources(local, RefreshMode.ReadFromCacheIfAvailable, true, null);
					Tracer.Launch.Trace("Store {0} refreshed: {1} resources", provider.ID, state.Resources.Count(r => r.Provider == provider));
				}
				catch (CommsError e)
				{
					Tracer.Launch.Error(e, "Could not refresh store {0}", provider.ID);
				}
			}
		}
	}
}

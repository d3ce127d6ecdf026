/*
 * Drives StoreProvider and ResourceUtils against the Sites registry key and the store at StoreURL.
 * The tests check which stores load, what a refresh brings and clears, what the cached list still
 * serves, how icons are fetched, and what a delete removes. Most tests take state from
 * StateWithStore and the store from StoreOf. They call refresh or enumeration methods, then
 * inspect GlobalState's providers and resources, the registry and ImageFileCache. After
 * Server.Dispose, network steps are expected to fail or to fall back on the cached list.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using Microsoft.Win32;
using Xunit;

using Dazzle.Launcher;
using Dazzle.Model;
using Dazzle.ResourceProvider;

namespace Dazzle.Tests {
	public class StoreTests : TestBase {
		private const string Sites = @"Software\Obrotro\Dazzle\Sites\";

		private static string Rid(IProvider store, string id) {
			return ResourceUtils.RIDFromParts(store.ID, id);
		}

		private static List<IResource> NoLocal() {
			return new List<IResource>();
		}

		/// <summary>A store whose fetch of its list brings no list.</summary>
		private class NoListStore : StoreProvider {
			public NoListStore(GlobalState state, RegistryKey key) : base(state, key, null) {
			}

			protected override IList<IResource> GetResources(bool allowCredUi) {
				return null;
			}
		}

		[Fact]
		public void StoresAreLoadedFromTheRegistryUnderTheLockdownRules() {
			// Four sites are written: user (not set by an administrator), admin (set by one), off
			// (disabled by an administrator) and other, whose URL is not StoreURL.
			SetValue(Sites + "user", "ConfigURL", StoreURL);
			SetValue(Sites + "user", "ConfiguredByAdministator", "false");
			SetValue(Sites + "admin", "ConfigURL", StoreURL);
			SetValue(Sites + "admin", "ConfiguredByAdministator", "true");
			SetValue(Sites + "off", "ConfigURL", StoreURL);
			SetValue(Sites + "off", "EnabledByAdmin", "false");
			SetValue(Sites + "other", "ConfigURL", "http://127.0.0.1/other");

			// By default only admin and user must load: off and other are left out.
			Assert.Equal(new[] { "admin", "user" }, new GlobalState().Providers.Select(p => p.ID).OrderBy(id => id));
			using (RegistryKey sites = Registry.CurrentUser.OpenSubKey(Sites)) {
				Assert.Equal(StoreURL, ResourceUtils.LoadProviderById(sites, "user").ConfigURL);
				Assert.Null(ResourceUtils.LoadProviderById(sites, "missing"));
			}

			SetDazzle("AllowAddStore", "RequireHTTPS");
			// Under RequireHTTPS, GetProviders(null, true) must give admin and off but not user,
			// although all three share StoreURL.
			Assert.Equal(new[] { "admin", "off" }, ResourceUtils.GetProviders(null, true).Select(p => p.ID).OrderBy(id => id));
			SetDazzle("AllowAddStore", "DisableAllAddStores");
			// DisableAllAddStores leaves only the site set by an administrator.
			Assert.Equal(new[] { "admin" }, new GlobalState().Providers.Select(p => p.ID));
		}

		[Fact]
		public void CreatedStoreIsRegisteredAndItsURLValidated() {
			IProvider store = ResourceUtils.CreateProvider(null, "Test store", StoreURL, "false");
			// The ID comes from the URL through StrongIDFromName with 16 as its second argument.
			// The URL ending /web gives null instead of a provider.
			Assert.Equal(Utils.StrongIDFromName(StoreURL, 16), store.ID);
			Assert.Equal("Test store", new GlobalState().GetProviderById(store.ID).FriendlyName);
			Assert.Null(ResourceUtils.CreateProvider(null, "Web", "http://127.0.0.1/web", "false"));

			// The checked URL is returned as the out value. Once the server is disposed, the
			// factory's check of the same URL must give NoResponse, which is distinct from
			// Invalid.
			Assert.Equal(ValidateURLStatus.Valid, ResourceUtils.ValidateURLForProvider(StoreURL, out string url, true));
			Assert.Equal(StoreURL, url);
			Assert.Equal(ValidateURLStatus.Invalid, ResourceUtils.ValidateURLForProvider("http://127.0.0.1/web", out url, false));
			Server.Dispose();
			Assert.Equal(ValidateURLStatus.NoResponse, new StoreProviderFactory().ValidateURLEnteredByUser(StoreURL, out url, true));
		}

		[Fact]
		public void RefreshBringsTheStoreAppsAndMarksInstalledAppsItNoLongerLists() {
			GlobalState state = StateWithStore();
			StoreProvider store = StoreOf(state);
			// calc and removed are written as installed apps of this store. calc is expected in
			// the store's list and removed is not.
			foreach (string id in new[] { "calc", "removed" }) {
				string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + id;
				SetValue(key, "ObrotroID", Rid(store, id));
				SetValue(key, "DisplayName", id);
			}

			Startup.RefreshProviders(state);

			// The expected order is notepad, calc, paint, then removed, so the installed app the
			// list no longer has comes after the listed ones.
			Assert.Equal(new[] { "notepad", "calc", "paint", "removed" }.Select(id => Rid(store, id)), state.Resources.Select(r => r.RID));
			Assert.Equal(new[] { "Office", "Office\\Tools" }, store.Categories);
			Assert.True(state.GetResourceById(Rid(store, "removed")).State.IsRemovedFromProvider());
			Assert.Equal(SubscriptionState.Subscribed, state.GetResourceById(Rid(store, "calc")).State);
			Assert.Equal(LastRefreshStatus.Ok, store.LastRefreshStatus);
		}

		[Fact]
		public void CachedResourceListServesWhileTheStoreIsStopped() {
			StoreProvider store = StoreOf(StateWithStore());
			// These three resources are what the ReadFromCache refresh below must still give once
			// the server is stopped, including calc's client types ica30,radeOffline.
			Assert.Equal(3, store.EnumRemoteResources(false).Count);
			Server.Dispose();

			GlobalState state = new GlobalState();
			StoreOf(state).RefreshResources(NoLocal(), RefreshMode.ReadFromCache, false, null);
			Assert.Equal(3, state.Resources.Count);
			Assert.Equal("Notepad", state.GetResourceById(Rid(store, "notepad")).FriendlyName);
			Assert.Equal("ica30,radeOffline", state.GetResourceById(Rid(store, "calc")).ExtensionClientTypes);

			StoreProvider offline = StoreOf(new GlobalState());
			// With the server stopped, a NetworkOnly refresh must throw CommsError and record
			// Failure.
			Assert.Throws<CommsError>(() => offline.RefreshResources(NoLocal(), RefreshMode.NetworkOnly, false, null));
			Assert.Equal(LastRefreshStatus.Failure, offline.LastRefreshStatus);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Sites + store.ID)) {
				// This store reads its settings from the same site key. Its fetch gives null, the
				// last argument is a callback that throws CommsError, and the refresh must throw
				// CommsError.
				NoListStore noList = new NoListStore(new GlobalState(), key);
				Assert.Throws<CommsError>(() => noList.RefreshResources(NoLocal(), RefreshMode.NetworkOnly, false, () => throw new CommsError(noList, "refused")));
			}

			// With the server still stopped, EnumRemoteResources(true) must give the three cached
			// resources when DisableCacheOfResourceList is 0, and none when it is 1.
			SetDazzle("DisableCacheOfResourceList", 0);
			Assert.Equal(3, StoreOf(new GlobalState()).EnumRemoteResources(true).Count);
			SetDazzle("DisableCacheOfResourceList", 1);
			Assert.Empty(StoreOf(new GlobalState()).EnumRemoteResources(true));
		}

		[Fact]
		public void RefreshClearsThePendingUninstallsOfItsStore() {
			StoreProvider store = StoreOf(StateWithStore());
			// The list holds rids of two stores. After a refresh only other@@app is left, so both
			// of this store's entries are cleared, the listed notepad and the unlisted gone alike.
			SetDazzle("pendingUninstalls", new[] { Rid(store, "gone"), Rid(store, "notepad"), "other@@app" });
			store.RefreshResources(NoLocal(), RefreshMode.NetworkOnly, false, null);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle")) {
				Assert.Equal(new[] { "other@@app" }, (string[])key.GetValue("pendingUninstalls"));
			}
		}

		[Fact]
		public void IconIsFetchedCachedAndScaled() {
			// Flushing first leaves no cached icon, so the 32 pixel file has to be fetched.
			ImageFileCache.Flush();
			GlobalState state = StateWithStore();
			StoreProvider store = StoreOf(state);
			store.RefreshResources(NoLocal(), RefreshMode.NetworkOnly, false, null);
			StoreResource notepad = (StoreResource)state.GetResourceById(Rid(store, "notepad"));

			notepad.GetDetailsFromNetworkIfNecessary(Details.Icon16 | Details.Icon32 | Details.Icon48, false);

			// The 32 pixel file is cached under the key built from the RID followed by 32, and its
			// bytes must equal notepad_32.png. The 48 and 16 pixel files are checked only by
			// width.
			Assert.Equal(ImageFileCache.Get(ImageFileCache.GetKey(notepad.RID + 32)), notepad.ImageFile32);
			Assert.Equal(File.ReadAllBytes(Path.Combine(DataDir, "notepad_32.png")), File.ReadAllBytes(notepad.ImageFile32));
			using (Bitmap icon48 = new Bitmap(notepad.ImageFile48), icon16 = new Bitmap(notepad.ImageFile16)) {
				Assert.Equal(48, icon48.Width);
				Assert.Equal(16, icon16.Width);
			}

			// The second pass starts with only a 48 by 48 blank bitmap cached under the 48 key and
			// a freshly enumerated resource. The 16 pixel file it gets must still be 16 wide.
			ImageFileCache.Flush();
			ImageFileCache.Put(ImageFileCache.GetKey(notepad.RID + 48), new Bitmap(48, 48));
			notepad = (StoreResource)StoreOf(new GlobalState()).EnumRemoteResources(false).First(r => r.RID == notepad.RID);
			notepad.GetDetailsFromNetworkIfNecessary(Details.Icon16, false);
			using (Bitmap icon16 = new Bitmap(notepad.ImageFile16)) {
				Assert.Equal(16, icon16.Width);
			}
		}

		[Fact]
		public void DeletedStoreLeavesStateAndRegistry() {
			GlobalState state = StateWithStore();
			StoreProvider store = StoreOf(state);
			store.RefreshResources(NoLocal(), RefreshMode.NetworkOnly, false, null);
			// Delete must empty the state's providers and resources and delete the store's key
			// under Sites.
			store.Delete();
			Assert.Empty(state.Providers);
			Assert.Empty(state.Resources);
			Assert.Null(Registry.CurrentUser.OpenSubKey(Sites + store.ID));
		}
	}
}

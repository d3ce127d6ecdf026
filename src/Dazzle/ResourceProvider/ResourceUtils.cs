/*
 * Defines the Details flags that name each kind of resource detail, along with static helpers for
 * resources and providers. The helpers build and split resource IDs around "@@", work out relative
 * start-menu and desktop paths from provider settings, and name shortcuts. They also snapshot
 * image files to temp, load, create and validate providers through a static list of registered
 * factories, and read the primary store through a native shim. Loading, creating and validating
 * try factories in registration order, so factories must be registered first; with an empty list
 * these return null, an empty list or Invalid.
 */
using System;
using System.Windows.Threading;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using Dazzle.Model;
using Dazzle.DB;
using Dazzle;
using Dazzle.LaunchUtils;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Dazzle.ResourceProvider
{
	/// <summary>
	/// Detail type identifier
	/// </summary>
	[Flags]
	public enum Details : uint
	{
		/// <summary>
		/// LegacyIcon is bit 0 and the four sizes are bits 1 to 4; AllIcons covers only the sizes,
		/// not LegacyIcon.
		/// </summary>
		None = 0,
		LegacyIcon = 1 << 0,
		Icon16 = 1 << 1,
		Icon32 = 1 << 2,
		Icon48 = 1 << 3,
		Icon256 = 1 << 4,
		AllIcons = Icon16 | Icon32 | Icon48 | Icon256,
		_HighestBit = Icon256,
		/// <summary>
		/// _Opaque1 through _Opaque8 take bits 5 to 12, for example _Opaque1 = 16 &lt;&lt; 1 = 32;
		/// this file gives them no meaning.
		/// </summary>
		_Opaque1 = _HighestBit << 1,
		_Opaque2 = _HighestBit << 2,
		_Opaque3 = _HighestBit << 3,
		_Opaque4 = _HighestBit << 4,
		_Opaque5 = _HighestBit << 5,
		_Opaque6 = _HighestBit << 6,
		_Opaque7 = _HighestBit << 7,
		_Opaque8 = _HighestBit << 8,
		/// <summary>
		/// All 32 bits set; used as the initial "not yet requested from network" mask so that every
		/// bit starts out unchecked.
		/// </summary>
		_AllPossibleValues = 0xFFFFFFFF,
	};

	public static class ResourceUtils
	{
		private static readonly IList<IProviderFactory> factories = new List<IProviderFactory>();

		/// <summary>
		/// Return true if the given URL is a URL for retrieving resources from a 
		/// compatible server.
		/// </summary>
		public static bool IsResourcesURL(Uri uri)
		{
			// Matches on the URL path only, so a query string is ignored, and the match is
			// case-sensitive: ".../resources/v2/?a=1" matches, while ".../Resources/v2" does not.
			string path = uri.AbsolutePath;

			return
				path.EndsWith("/resources/v2") ||
				path.EndsWith("/resources/v2/") ||
				path.EndsWith("/resources/v1") ||
				path.EndsWith("/resources/v1/") ||
				path.EndsWith("/resourceswithautoprovision/v2") ||
				path.EndsWith("/resourceswithautoprovision/v2/");
		}

		public static string RelativePathUnderProgramsMenu(this IResource resource)
		{
			// Starts from the programs-menu root, then appends the first published category if
			// enabled, then the resource's own folder if enabled, and finally passes the path
			// through the startup-folder check.
			string path = resource.Provider.Settings.StartMenuRootUnderPrograms ?? "";
			if (resource.Provider.Settings.UseCategoryAsStartMenuPath)
			{
				string firstCategory = resource.PublishedCategories.FirstOrDefault();
				if (firstCategory != null)
					path = Utils.CombinePaths(path, firstCategory);
			}
			if (!string.IsNullOrEmpty(resource.StartmenuFolder) && resource.Provider.Settings.EnableStartMenuFolder)
			{
				path = Utils.CombinePaths(path, resource.StartmenuFolder);
			}
			path = ProviderSettings.EnsureDirectoryIsNotUnderStartup(path);
			return path;
		}

		public static string RelativePathUnderDesktop(this IResource resource)
		{
			// The desktop setting used for the category depends on whether start-menu and desktop
			// paths differ. The resource's StartmenuFolder is never appended here, and the result
			// is cleaned by RemoveSpecialCharacters rather than by the startup check.
			string path = resource.Provider.Settings.DesktopRoot ?? "";
			if (!resource.Provider.Settings.UseDifferentPathsforStartmenuAndDesktop)
			{
				if (resource.Provider.Settings.UseCategoryAsStartMenuPath)
				{
					string firstCategory = resource.PublishedCategories.FirstOrDefault();
					if (firstCategory != null)
						path = Utils.CombinePaths(path, firstCategory);
				}
			}
			else
			{
				if (resource.Provider.Settings.UseCategoryAsDesktopPath)
				{
					string firstCategory = resource.PublishedCategories.FirstOrDefault();
					if (firstCategory != null)
						path = Utils.CombinePaths(path, firstCategory);
				}
			}
			path = ProviderSettings.RemoveSpecialCharacters(path);
			return path;
		}

		/// <summary>
		/// Delayed clearing of the LaunchInProgress property (so that double-launches are definitely avoided).
		/// </summary>
		public static void ClearLaunchAfterDelay(this IResource resource, Dispatcher dispatcher, TimeSpan delay)
		{
			// The timer ticks on the dispatcher's thread at Input priority after the delay, clears
			// the flag once and then stops itself.
			DispatcherTimer t = new DispatcherTimer(
				DispatcherPriority.Input, dispatcher);
			t.Tick += delegate { resource.IsLaunching = false; t.Stop(); };
			t.Interval = delay;
			t.Start();
		}

		public static string ProviderIdFromRID(string rid)
		{
			// Splits at the first "@@": "p1@@app@@x" gives "p1". With no delimiter, IndexOf
			// returns -1 and Substring throws ArgumentOutOfRangeException.
			int delimiter = rid.IndexOf("@@");
			return rid.Substring(0, delimiter);
		}

		public static string IdWithinProviderFromRID(string rid)
		{
			// "p1@@app@@x" gives "app@@x". With no delimiter the index becomes -1 + 2 = 1, so the
			// string is returned minus its first character.
			int delimiter = rid.IndexOf("@@");
			return rid.Substring(delimiter + 2);
		}

		public static string RIDFromParts(string ProviderId, string IdWithinProvider)
		{
			// No escaping is done, so a provider ID that contains "@@" does not round-trip through
			// the parsers above.
			return ProviderId + "@@" + IdWithinProvider;
		}

		public static void RegisterProviderFactory(IProviderFactory f)
		{
			// Duplicates are kept and are tried again on every lookup.
			factories.Add(f);
		}

		public static IProvider LoadProviderById(RegistryKey key, string storeid)
		{
			using (RegistryKey storekey = key.OpenSubKey(storeid, false))
			{
				if (storekey == null)
					return null;

				// Passes null state and evenIfInvalid false, so the store lockdown rules apply.
				return LoadProvider(null, storekey, false);
			}
		}

		public static IList<IProvider> GetProviders(IGlobalState state, bool includeDisabledFarms)
		{
			String primaryStore = GetPrimaryStore();
			// Updates Config.PrimaryStoreConfigRegistryKey on every call as a side effect. The key
			// is null when the store name is empty, and that includes a failed lookup, because
			// GetPrimaryStore returns "" on error.
			Config.PrimaryStoreConfigRegistryKey = (String.IsNullOrEmpty(primaryStore) ?
				null : @"Software\Obrotro\Receiver\SR\Store\" + primaryStore + @"\Properties");

			// includeInvalidStores is only true when used to disable/remove store in Receiver
			return GetProviders(state, includeDisabledFarms, false);
		}

		public static IList<IProvider> GetProviders(IGlobalState state, bool includeDisabledFarms, Boolean includeInvalidStores)
		{
			List<IProvider> list = new List<IProvider>();
			// A missing Sites key gives an empty list. The filter on the next lines reduces to
			// Enabled || includeDisabledFarms.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle\Sites", false))
			{
				if (key == null)
					return list;

				foreach (string subKey in key.GetSubKeyNames())
				{
					using (RegistryKey storekey = key.OpenSubKey(subKey))
					{
						IProvider provider = LoadProvider(state, storekey, includeInvalidStores);
						if (provider != null && (provider.Enabled || (!provider.Enabled && includeDisabledFarms)))
							list.Add(provider);
					}
				}
			}
			return list;
		}

		private static IProvider LoadProvider(IGlobalState state, RegistryKey key, Boolean evenIfInvalid)
		{
			IProvider provider = null;

			// Find an appropriate source provider for this registry key
			foreach (IProviderFactory factory in factories)
			{
				// The first factory to return a provider wins, and its status starts out as
				// UnknownError until a refresh sets it.
				provider = factory.Load(state, key);
				if (provider != null)
				{
					provider.LastRefreshStatus = LastRefreshStatus.UnknownError;
					break;
				}
			}
			// The lockdown checks apply only when ConfiguredByAdministator equals "false",
			// ignoring case. A ConfigURL that fails to parse leaves the scheme as "", so it is
			// treated as non-file, and under RequireHTTPS it is ignored. A file URL is always
			// allowed.
			if (provider != null && String.Compare(provider.ConfiguredByAdministator, "false", true) == 0)
			{
				Boolean ignore = false;
				String scheme = "";
				try { scheme = new Uri(provider.ConfigURL).Scheme.ToLower(); }
				catch { }
				if (scheme != "file")
				{
					switch (Config.AllowAddStore)
					{
						case AllowAddStore.DisableAllAddStores:
							ignore = true;
							break;
						case AllowAddStore.RequireHTTPS:
							if (scheme != "https")
								ignore = true;
							break;
						default:
							break;
					}
				}
				if (ignore && !evenIfInvalid)
				{
					Tracer.Misc.Trace("Provider {0} does not satisfy store lockdown rules - ignoring", provider.ID);
					provider = null;
				}
			}

			return provider;
		}

		public static ValidateURLStatus ValidateURLForProvider(string url, out string actualUrlValidated, bool useNetwork)
		{
			string newID, betterID;
			ValidateURLStatus status = ValidateURLStatus.Invalid;
			string idToUse = url;

			// The first factory to report Valid wins. The other factories, earlier ones included,
			// are then asked again in list order, and the first of them that is also Valid
			// supplies the returned ID. Any other non-Valid answer apart from NoResponse is
			// remembered with its ID, and the last one wins: with A giving NoResponse and B giving
			// Invalid with "x", the result is Invalid and "x". If every factory gives NoResponse,
			// the result is Invalid with the URL unchanged.
			foreach (IProviderFactory farmfactory in factories)
			{
				ValidateURLStatus thisStatus = farmfactory.ValidateURLEnteredByUser(url, out newID, useNetwork);
				if (thisStatus == ValidateURLStatus.Valid)
				{
					// check the other providers...

					foreach (IProviderFactory anotherfarmfactory in factories)
					{
						if (farmfactory != anotherfarmfactory)
						{
							Tracer.Controller.Trace("Check for better provider {0}", anotherfarmfactory);
							if (anotherfarmfactory.ValidateURLEnteredByUser(url, out betterID, useNetwork) == ValidateURLStatus.Valid)
							{
								Tracer.Controller.Trace("Found better provider");
								newID = betterID;
								break;
							}
						}
					}

					actualUrlValidated = newID;
					return ValidateURLStatus.Valid; // yes this farm is ok
				}
				else
					if (thisStatus != ValidateURLStatus.NoResponse)
					{
						status = thisStatus;
						idToUse = newID;
					}
			}
			actualUrlValidated = idToUse;
			return status;
		}

		public static IProvider CreateProvider(IGlobalState state, string friendlyName, string configURL, string fromAdmin)
		{
			// CreateSubKey creates the Sites key when it is missing; the first factory that
			// creates a provider wins, and null means none did.
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle\Sites"))
			{
				return key == null ? null : CreateProvider(state, key, friendlyName, configURL, fromAdmin);
			}
		}

		public static IProvider CreateProvider(IGlobalState state, RegistryKey parentKey, string friendlyName, string configURL, string fromAdmin)
		{
			using (Tracer.Misc.Block("CreateProvider {0}", configURL))
			{
				foreach (IProviderFactory factory in factories)
				{
					IProvider provider = factory.Create(state, parentKey, friendlyName, configURL, fromAdmin);
					if (provider != null)
						return provider;
				}
			}
			return null;
		}

		/// <summary>
		/// Remove any path number added to the publishedname to avoid conflicts with the start menu rules
		/// </summary>
		public static string RemoveNumberPartOfShortcutName(string shortcut)
		{
			// Drops a trailing " (n)" where n parses as an int: "Word (2)" gives "Word", "A (1)
			// (2)" gives "A (1)", and "Word (-3)" is stripped too. "Word (x)" and "Word(2)" come
			// back unchanged.
			if (shortcut.Length > 1 && shortcut[shortcut.Length - 1] == ')')
			{
				int space = shortcut.LastIndexOf(" (");
				if (space != -1)
				{
					string number = shortcut.Substring(space + 2, shortcut.Length - space - 3);
					int val;
					if (int.TryParse(number, out val))
						shortcut = shortcut.Substring(0, space);
				}
			}
			return shortcut;
		}

		/// <summary>
		/// Take a "snapshot" of the image file (unchancing value that won't be changed when image cache is updated).
		/// Delete snapshot when done.
		/// </summary>
		public static string CopyToTempImageFile(string imageFile)
		{
			if (File.Exists(imageFile))
				try
				{
					// The copy gets a new GUID name in the temp folder, keeping the extension. If
					// the file is missing or the copy fails, the input comes back unchanged,
					// possibly null. Any temp copy is the caller's to delete.
					string newFile = Path.GetTempPath() + Guid.NewGuid() + new FileInfo(imageFile).Extension;
					File.Copy(imageFile, newFile);
					imageFile = newFile;
				}
				catch (Exception e)
				{ Tracer.Misc.UninterestingError(e, "failed to copy image to temp file"); }
			return imageFile;
		}

		public static string ShortcutName(IResource resource, string fmt)
		{
			// The format placeholders are {0} the resource name, {1} the provider name, {2} the
			// first category with '\' replaced by '-', and {3} that category's last segment.
			// "Office\Tools" gives "Office-Tools" and "Tools"; with no categories both are "". A
			// placeholder past {3} makes string.Format throw FormatException.
			if (string.IsNullOrEmpty(fmt))
				return resource.FriendlyName;
			string category;
			string lastcategory;
			if (resource.PublishedCategories != null && resource.PublishedCategories.Count > 0)
			{
				category = resource.PublishedCategories[0];
				lastcategory = category.Substring(category.LastIndexOf('\\') + 1);
				category = category.Replace('\\', '-');
			}
			else
			{
				category = "";
				lastcategory = "";
			}
			return string.Format(
				fmt,
				resource.FriendlyName,
				resource.Provider.FriendlyName,
				category,
				lastcategory);
		}

		public static string GetPrimaryStore()
		{
			// Returns "" when the shim is not registered or the native call throws, for example
			// when the DLL cannot be loaded.
			String s = "";
			if (Config.RegisteredWithReceiver)
			{
				try
				{
					s = NativeMethods.GetPrimaryStore();
				}
				catch (Exception e)
				{
					Tracer.Misc.Error(e, "Error in AppReceiverShim SSP GetPrimaryStore");
				}
			}
			else
			{
				Tracer.Misc.Error("SSP not registered with Receiver");
			}
			return s;
		}
	}

	internal static class NativeMethods
	{
		/// <summary>
		/// The BSTR that is returned is turned into a managed string and freed by the interop
		/// marshaler.
		/// </summary>
		[DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetPrimaryStore")]
		[return: MarshalAs(UnmanagedType.BStr)]
		public static extern string GetPrimaryStore();
	}
}

/*
 * Base class for resource providers. At construction it reads per-provider values from a registry
 * key, and it writes some of them back under the current-user hive when they change.
 * RefreshResources chooses where a provider's resource list comes from: the network through the
 * subclass's GetResources, an XML cache file restored through subclass hooks, or the provider's
 * entries already in the shared global list. It then merges locally known resources into that list
 * and sets LastRefreshStatus. Finally it hands the result to a continuation that updates the
 * global resource collection and the category list. The readFromNetwork and readFromCache flags
 * survive between refreshes and steer later calls until Reset clears them. Delete takes the
 * provider out of global state, drops its resources, credentials and registry subtree, and then
 * disposes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.Security.Principal;
using System.Xml;

using Microsoft.Win32;

using Dazzle.BaseClassLibrary;
using Dazzle.BaseClassLibrary.Registry;
using Dazzle.DB;
using Dazzle.Model;
using Dazzle.Util;

namespace Dazzle.ResourceProvider {
    /// <summary>
    /// Equality is the exact runtime type plus ID, so instances of different subclasses with the
    /// same ID are unequal, while two instances of one class with one ID are equal and share a
    /// hash.
    /// </summary>
    public abstract class ProviderBase : ObservableBase, IProvider {
        /// <summary>
        /// Provider-scoped tracer supplied by the creator; used for refresh blocks, cache errors
        /// and orphan dumps.
        /// </summary>
        public readonly TraceModule TraceModule;
        /// <summary>
        /// Shared application state: the global Resources and Providers collections, the dispatcher
        /// used for continuations, and the passthrough helper.
        /// </summary>
        protected readonly IGlobalState mstate;
        /// <summary>
        /// Path of the provider's key relative to the current-user hive, or null when the key is
        /// elsewhere. A null value makes every registry-backed setter update memory only, makes
        /// RemoveFromRegistry do nothing and makes MayChangeNameOrConfig false.
        /// </summary>
        protected readonly string RegistryKeyUnderCU;

        /// <summary>
        /// Starts as an unloaded settings object and is reloaded by ReInitSettings; MergeChanges
        /// may swap it with another instance's object, so it is not readonly.
        /// </summary>
        protected ProviderSettings config;

        #region Constructors

        /// <summary>
        /// Wraps a raw registry key and delegates to the interface-based constructor, so both paths
        /// share one set of parsing rules.
        /// </summary>
        protected ProviderBase(IGlobalState mstate, RegistryKey key, TraceModule tracer)
            : this(mstate, LiveRegistryKey.Wrap(key), tracer) {
        }


        /// <summary>
        /// With a null key every registry-backed field keeps its default: OfflineWebStoreReady
        /// false, LastRefreshTime the minimum date, IsSubProviderOf null and RegistryKeyUnderCU
        /// null.
        /// </summary>
        protected ProviderBase(IGlobalState mstate, IRegistryKey key, TraceModule tracer) {
            this.TraceModule = tracer;
            this.mstate = mstate;

            if (key != null) {
                string n = key.Name;
                // A case-sensitive prefix test; for example "HKEY_CURRENT_USER\Software\A\Store1"
                // yields "Software\A\Store1", while a key under another hive yields null.
                if (n.StartsWith("HKEY_CURRENT_USER\\")) {
                    RegistryKeyUnderCU = n.Substring("HKEY_CURRENT_USER\\".Length);
                } else {
                    // Install for all users
                    RegistryKeyUnderCU = null;
                }

                // An empty value is normalized to null, matching the IsSubProviderOf setter, which
                // stores null as an empty string.
                _IsSubProviderOf = (string)key.GetValue("SubStoreOf", null);
                if (String.IsNullOrEmpty(_IsSubProviderOf)) {
                    _IsSubProviderOf = null;
                }

                string s = (string)key.GetValue("OfflineWeb", "false");
                // TryParse accepts "True"/"False" in any case; missing or unparsable text leaves
                // the field false.
                Boolean.TryParse(s, out _OfflineWebStoreReady);

                s = (string)key.GetValue("LastRefreshTime", "");
                // The setter writes DateTime.ToString(), so a value written and read under the
                // same culture round-trips; anything unparsable becomes DateTime.MinValue.
                if (!DateTime.TryParse(s, out _LastRefreshTime)) {
                    _LastRefreshTime = DateTime.MinValue;
                }
            }
            // Settings always begin unloaded here, whatever the key; callers must go through
            // ReInitSettings to bind them to a service record.
            config = new ProviderSettings(null);
        }

        private bool _OfflineWebStoreReady;
        public bool OfflineWebStoreReady {
            get {
                return _OfflineWebStoreReady;
            }
            // The registry is written before the field, and only when the key is under the current
            // user and still opens; otherwise the change lives in memory only. bool.ToString gives
            // "True"/"False", which the constructor parses back.
            set {
                if (RegistryKeyUnderCU != null) {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true)) {
                        if (key != null) {
                            key.SetValue("OfflineWeb", value.ToString(), RegistryValueKind.String);
                        }
                    }
                }
                _OfflineWebStoreReady = value;
            }
        }

        private DateTime _LastRefreshTime;
        public DateTime LastRefreshTime {
            get {
                return _LastRefreshTime;
            }
            // Same persistence rule as OfflineWebStoreReady. Reset sets this to MinValue, which is
            // also written to the registry for current-user providers.
            set {
                if (RegistryKeyUnderCU != null) {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true)) {
                        if (key != null) {
                            key.SetValue("LastRefreshTime", value.ToString(), RegistryValueKind.String);
                        }
                    }
                }
                _LastRefreshTime = value;
            }
        }

        #endregion


        /// <summary>
        /// Binds the settings to the properties subkey of the store entry named by ServiceRecordId;
        /// with no service record id the settings are reinitialized with a null path.
        /// </summary>
        protected virtual void ReInitSettings() {
            string sid = this.ServiceRecordId;
            if (!string.IsNullOrEmpty(sid)) {
                config.ReInit("Software\\Obrotro\\Receiver\\SR\\Store\\" + sid + "\\Properties");
            } else {
                config.ReInit(null);
            }
        }

        #region ToString / Equals / Hashcode

        /// <summary>
        /// The ID feeds ToString, Equals, GetHashCode, the cache file name and the matching of
        /// pending uninstall entries, so it must stay stable for the provider's lifetime.
        /// </summary>
        public abstract String ID { get; }

        public override string ToString() {
            return GetType().Name + "(" + ID + ")";
        }

        /// <summary>
        /// The type check comes first, so null or unrelated objects return false before the cast.
        /// </summary>
        public override bool Equals(object obj) {
            if (!(obj is ProviderBase)) {
                return false;
            }

            ProviderBase o = obj as ProviderBase;
            return GetType().Equals(o.GetType()) && String.Equals(ID, o.ID);
        }

        public override int GetHashCode() {
            // The hash uses only ID, which is consistent with Equals because equal instances
            // always share an ID; it requires a non-null ID.
            return ID.GetHashCode();
        }
        #endregion


        #region Disposable support

        /// <summary>
        /// Standard dispose pattern. The base Dispose(bool) does nothing, so subclasses that hold
        /// resources override it. Delete calls this as its last step.
        /// </summary>
        public void Dispose() {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
        }

        #endregion


        #region Properties


        public abstract string FriendlyName { get; set; }

        public abstract string Description { get; set; }

        public abstract string ServiceRecordId { get; set; }

        public abstract string ConfigURL { get; set; }

        public abstract bool EnabledByAdmin { get; set; }

        public abstract bool? EnabledUserOverride { get; set; }

        public abstract string ConfiguredByAdministator { get; set; }

        public abstract void FlushCredentials(bool keepUsername);

        public abstract IProviderFactory Factory { get; }

        public abstract ReconnectStatus ReconnectUserSessions(bool allowCredUi, string appToLookFor);

        /// <summary>
        /// Returns the current config object. Because MergeChanges can swap config between
        /// instances, a reference taken earlier may belong to another provider afterwards.
        /// </summary>
        public IProviderSettings Settings {
            get {
                return config;
            }
        }
        #endregion


        #region Refresh Status Notification Support

        /// <summary>
        /// Updated in place by RefreshResources_Continuation rather than replaced, so bound
        /// observers see incremental changes.
        /// </summary>
        private readonly ObservableCollection<String> categories = new SmartObservableCollection<String>();
        public virtual ObservableCollection<String> Categories {
            get {
                return categories;
            }
        }

        private LastRefreshStatus lastRefreshStatus = LastRefreshStatus.Never;
        public LastRefreshStatus LastRefreshStatus {
            get {
                return lastRefreshStatus;
            }
            // The notification is raised only on an actual change, so setting the same status
            // twice notifies once.
            set {
                if (value != lastRefreshStatus) {
                    lastRefreshStatus = value;
                    NotifyPropertyChanged("LastRefreshStatus");
                }
            }
        }
        #endregion


        #region Caching / Restore  (Resource Lists)

        /// <summary>Version number used to ensure consistency of cached list .
        /// Can be overridden by provider class
        /// </summary>
        /// <returns></returns>
        protected virtual string CachingFileVersion() {
            /* Cursory checks on the cache file can help stop app crashes
             * so ensure that a new version is generated whenever the file 
             * is structurally incompatible.
             * 
             * The precise value of CurrentVersion is unimportant and ignored,
             * the essential thing is that the value of CurrentVersion *changes*
             * iff the cache file structure changes.
             */
            return null;
        }

        /// <summary>Opportunity to store provider-specific information in cache file</summary>
        protected virtual void CacheAttributes(XmlDocument doc) {
        }

        /// <summary>Opportunity to restore provider-specific information from cache file</summary>
        protected virtual void RestoreAttributes(XmlDocument doc) {
        }

        /// <summary>Opportunity to store resource-specific data in cache file</summary>
        protected virtual void CacheResourceToXml(XmlElement parent, IResource r) {
        }

        /// <summary>
        /// The default returns null, which RestoreCachedResourceList treats as a failed restore of
        /// the whole file, so a subclass that enables caching must override this as well.
        /// </summary>
        protected virtual IResource RestoreResourceFromXml(XmlElement el) {
            return null;
        }

        /// <summary>
        /// Combines the configured cache directory with the ID; for ID "store1" the file is
        /// "store1_Cache.xml" inside that directory.
        /// </summary>
        private string CacheFileName {
            get {
                return Path.Combine(Config.CacheDirectory, ID + "_Cache.xml");
            }
        }

        /// <summary>Returns if this is a hidden store or not.</summary>
        public virtual StoreType StoreType { get { return config.HideStore ? StoreType.Hidden : StoreType.Visible; } }

        /// <summary>
        /// Clears both read flags, so the next CacheThenNetwork refresh goes to the network again.
        /// Clearing LastRefreshTime also writes the registry for current-user providers. The cache
        /// file is deleted only when asked.
        /// </summary>
        public virtual void Reset(bool clearPersistentCaches) {
            LastRefreshStatus = LastRefreshStatus.Never;
            readFromCache = false;
            readFromNetwork = false;
            LastEnumerationWasPartial = false;
            LastRefreshTime = DateTime.MinValue;
            if (clearPersistentCaches) {
                InvalidateCacheFile();
            }
        }

        /// <summary>
        /// Failures to delete are logged and swallowed; callers cannot tell whether the file is
        /// gone.
        /// </summary>
        public virtual void InvalidateCacheFile() {
            try {
                if (File.Exists(CacheFileName)) {
                    File.Delete(CacheFileName);
                }
            } catch (Exception e) {
                TraceModule.Error(e, "Error deleting cache file");
            }
        }

        /// <summary>
        /// Nothing is written when a file exists and overriding is not requested, or when
        /// CachingFileVersion returns null. Because the default version is null, the base class
        /// alone never writes a cache.
        /// </summary>
        public virtual void CacheResourceList(bool overrideIfAlreadyExists, IEnumerable<IResource> resources) {
            string fname = CacheFileName;
            if (!overrideIfAlreadyExists && File.Exists(fname)) {
                return;
            }

            string currentVersion = CachingFileVersion();
            if (currentVersion == null) {
                return;
            }

            try {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("resources");
                // The version and the two flags written here are exactly what
                // RestoreCachedResourceList checks and restores; a missing partial or
                // supportsSubscription attribute reads back as false.
                root.SetAttribute("version", currentVersion);
                if (LastEnumerationWasPartial) {
                    root.SetAttribute("partial", "true");
                }
                if (SupportsSubscription) {
                    root.SetAttribute("supportsSubscription", "true");
                }
                doc.AppendChild(root);

                // The subclass hook gets the whole document before the resource elements are
                // appended under the root.
                CacheAttributes(doc);

                foreach (IResource r in resources) {
                    CacheResourceToXml(root, r);
                }

                // File.Create doesn't return a handle sufficient for save. Unclear how or why.

                File.Delete(fname);
                // Creates the cache directory if it does not exist before saving; any existing
                // file has already been removed.
                Directory.CreateDirectory(Path.GetDirectoryName(fname));
                doc.Save(fname);

            } catch (Exception e) {
                // All failures, including subclass hook exceptions, are logged and swallowed, so a
                // failed write leaves no file, or the older file if it could not be removed.
                TraceModule.Error(e, "Error caching resource list on disk");
            }
        }


        /// <summary>
        /// Gets the list of the user's subscribed apps (RDS only).
        /// </summary>
        /// <param name="allowCredUi"></param>
        /// <returns></returns>
        public virtual UserInfo GetUserInfo(bool allowCredUi) {
            // The default reports no user information; providers that can enumerate subscriptions
            // override this.
            return null;
        }

        /// <summary>
        /// Returns null when caching is disabled (the file is deleted too), when there is no file,
        /// on a version mismatch, or on any parse or restore error; callers treat null as no cache
        /// available.
        /// </summary>
        protected virtual IList<IResource> RestoreCachedResourceList() {
            try {
                if (Config.DisableCacheOfResourceList) {
                    this.InvalidateCacheFile();
                    return null;
                }

                string fname = CacheFileName;
                if (!File.Exists(fname)) {
                    return null;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(fname);

                // The first child of the document is taken as the root element written by
                // CacheResourceList.
                XmlElement root = (XmlElement)doc.FirstChild;
                string storedVersion = root.GetAttribute("version");
                // Example: a stored "3" against a current "4" mismatches, deletes the file and
                // throws into the catch below so the error is logged. With the default null
                // version, any file is rejected because GetAttribute returns a string, never null.
                if (storedVersion != CachingFileVersion()) {
                    InvalidateCacheFile();
                    throw new Exception("Wrong cache file version");
                }
                // Restoring overwrites LastEnumerationWasPartial and SupportsSubscription with the
                // cached values, comparing case-insensitively.
                if (root.HasAttribute("partial") &&
                    root.GetAttribute("partial").Equals("true", StringComparison.OrdinalIgnoreCase)) {
                    LastEnumerationWasPartial = true;
                } else {
                    LastEnumerationWasPartial = false;
                }
                if (root.HasAttribute("supportsSubscription") &&
                    root.GetAttribute("supportsSubscription").Equals("true", StringComparison.OrdinalIgnoreCase)) {
                    SupportsSubscription = true;
                } else {
                    SupportsSubscription = false;
                }

                RestoreAttributes(doc);

                IList<IResource> list = new List<IResource>();
                // Only element children are restored. A single null result aborts the whole list,
                // so the caller gets null rather than a partial list.
                foreach (XmlNode n in root.ChildNodes) {
                    if (n is XmlElement) {
                        IResource r = RestoreResourceFromXml((XmlElement)n);
                        if (r == null) {
                            throw new Exception("Null");
                        }
                        list.Add(r);
                    }
                }
                return list;
            } catch (Exception e) {
                TraceModule.Error(e, "Error reading cached resource list from disk");
            }
            return null;
        }
        #endregion


        #region Passthrough ???
        /// <summary>
        /// Set by RefreshResources once a network or cache read succeeds, and cleared only by
        /// Reset; together they decide whether later refreshes reuse the in-memory list.
        /// </summary>
        bool readFromCache;
        bool readFromNetwork;
        /// <summary>
        /// True once either source has been read since construction or the last Reset.
        /// </summary>
        public bool HaveReadFromCacheOrNetwork { get { return readFromCache || readFromNetwork; } }

        // When read cache is false, read from network
        // When read cache is true, and there is a cache, don't go over the network
        // When read cache is true, and there is no cache, read over the network
        public IList<IResource> EnumRemoteResources(bool readCachedResources) {
            // The network path fetches with credential UI allowed and then overwrites the cache
            // file. The cache path returns the restored list, or an empty list when nothing could
            // be restored. Neither path touches the read flags or the global list.
            IList<IResource> list = new List<IResource>();
            if (readCachedResources == false) {
                list = GetResources(true /* allow authUI */);

                // Cache remote list of resources for use in bandit mode
                this.CacheResourceList(true, list);

            } else {
                IList<IResource> cachedList = RestoreCachedResourceList();
                if (cachedList == null) {
                    return list;
                }
                return cachedList;
            }
            return list;
        }

        #endregion


        /// <summary>
        /// Implemented by each provider to fetch the remote list. RefreshResources treats a null
        /// result as an empty list unless the network callback reported an error.
        /// </summary>
        protected abstract IList<IResource> GetResources(bool allowCredUi);


        /// <summary>
        /// Returns true only when the list came from the network without error. A recorded
        /// communications error is rethrown after the status and the global list have been updated,
        /// so callers receive both the fallback data and the exception.
        /// </summary>
        public bool RefreshResources(IList<IResource> local, RefreshMode networkMode, bool allowCredUi, Action actionOnNetwork) {
            CommsError lastError = null;
            bool refreshCompletionActionRequired = false;

            using (TraceModule.Block(TraceKind.External, "RefreshResources provider={0} net={1} cred={2}",
                                    this, networkMode, allowCredUi)) {

                // A provider already being deleted fails fast without touching any source.
                if (this.IsDeleting) {
                    this.LastRefreshStatus = LastRefreshStatus.Failure;
                    return false;
                }

                IList<IResource> network = null;
                // Each pass settles the mode and leaves network holding the chosen list. For
                // example, a first CacheThenNetwork call goes NetworkOnly; if that throws a
                // CommsError it moves to ReadFromCache, then to OfflineOnly when no cache exists.
                while (true) {
                    // CacheThenNetwork is resolved once: it reads the network until one network
                    // read has succeeded, and after that reuses the in-memory list offline.
                    if (networkMode == RefreshMode.CacheThenNetwork) {
                        if (readFromNetwork) {
                            networkMode = RefreshMode.OfflineOnly;
                        } else {
                            networkMode = RefreshMode.NetworkOnly;
                        }
                    }

                    if (networkMode == RefreshMode.NetworkOnly) {
                        try {
                            CommsError networkError = null;
                            // A cancelled CommsError is rethrown to the outer catch, so it becomes
                            // lastError and the final status is Cancelled. Other CommsErrors are
                            // kept and rethrown only if GetResources returns null. Any other
                            // exception is ignored.
                            if (actionOnNetwork != null) {
                                // By invoking the callback *before* GetResources, the caller can inject a fake argument ...
                                // Useful for unit testing!
                                try {
                                    actionOnNetwork();
                                } catch (CommsError err) {
                                    if (err.WasCancelled) {
                                        throw;
                                    }
                                    TraceModule.NetworkError(err, "Ignore error during callback - continue with refresh");
                                    networkError = err;
                                } catch (Exception e) {
                                    TraceModule.UninterestingError(e, "Ignore error during callback - continue with refresh");
                                }
                            }

                            network = GetResources(allowCredUi);

                            // Rethrowing here reaches the catch below and triggers the cache
                            // fallback with this error recorded.
                            if (network == null && networkError != null) {
                                throw networkError;
                            }

                            // Remove disabled apps from the network Resources list
                            // they can exist in the network list because we want to
                            // show the effect these apps made to local machine (DZ-4851)
                            IList<IResource> disabledApps = (network ?? new List<IResource>()).Where(
                                (r) => SubscriptionStateUtils.IsDisabled(r.State)
                                ).ToList();
                            // Apps whose state is disabled are dropped from the fetched list. When
                            // the fetch returned null the list of disabled apps is empty, so
                            // Remove is never called on null.
                            foreach (var item in disabledApps) {
                                network.Remove(item);
                                TraceModule.Trace("Remove disabled app - {0} , from Resources list", item.FriendlyName);
                            }

                            // The flag is set before the uninstall echo, so a failure there, which
                            // is logged and ignored, still counts as a successful network read.
                            readFromNetwork = true;
                            try {
                                EchoOfflineUninstallsToServer(allowCredUi, network);
                            } catch (Exception e) {
                                Tracer.DServices.Error(e, "Error resolving offline uninstalls (ignore)");
                            }
                            break;
                        } catch (CommsError e) {
                            // Any communications failure from the callback or the fetch is
                            // remembered for the status and the final rethrow, and the loop
                            // retries from the cache.
                            lastError = e;
                            networkMode = RefreshMode.ReadFromCache;
                            continue;
                        }
                    }

                    if (networkMode == RefreshMode.ReadFromCacheIfAvailable || networkMode == RefreshMode.ReadFromCache) {
                        // When either source has already been read, the refresh reuses the
                        // provider's in-memory resources instead of rereading the cache file.
                        if (readFromNetwork || readFromCache) {
                            networkMode = RefreshMode.OfflineOnly;
                            continue;
                        }

                        network = RestoreCachedResourceList();
                        if (network == null) {
                            // Without a cache, ReadFromCacheIfAvailable falls back to the network,
                            // while ReadFromCache goes offline. A network failure after that moves
                            // to ReadFromCache and then offline, so the loop always ends.
                            if (networkMode == RefreshMode.ReadFromCacheIfAvailable) {
                                networkMode = RefreshMode.NetworkOnly;
                                continue;
                            }
                            networkMode = RefreshMode.OfflineOnly;
                            continue;
                        }
                        readFromCache = true;
                        // The mode is normalized to ReadFromCache so later steps treat both cache
                        // modes alike.
                        networkMode = RefreshMode.ReadFromCache;
                        break;
                    }

                    // Offline mode:

                    IList<IResource> resourceList = mstate.Resources.Where(r => r.Provider == this).ToList();
                    // Offline mode takes this provider's entries from the global list, or a copy
                    // of the caller's local list when the global list holds none.
                    if (resourceList.Count == 0) {
                        resourceList = new List<IResource>(local);
                    }
                    network = resourceList;
                    break;
                }

                // A deletion that started during the fetch sets the Failure status but returns
                // true, and skips all merging.
                if (this.IsDeleting) {
                    this.LastRefreshStatus = LastRefreshStatus.Failure;
                    return true;
                }

                // A null list from the fetch or the offline path becomes empty so later steps can
                // enumerate it.
                if (network == null) {
                    network = new List<IResource>();
                }

                // Collects local resources with no match by RID in the chosen list; they are
                // appended to its end later.
                IList<IResource> localSoloList = new List<IResource>();

                // Take local attributes and merge into Network list
                if (networkMode != RefreshMode.OfflineOnly) {

                    // LocalResources in the table "local" that don't match network resources
                    foreach (IResource l in local) {
                        // Merging runs only when data came from the network or the cache; offline
                        // data is already the merged in-memory list.
                        string lid = l.RID;
                        var matchingRemote = network.FirstOrDefault(q => q.RID == lid);
                        if (matchingRemote != null) {
                            MergeLocalResource(matchingRemote, l);
                        } else {
                            TraceModule.Trace("LocalResource {0} has no match on network. mode={1} err={2} s={3} p={4}",
                                        l, networkMode, lastError, this.lastRefreshStatus, LastEnumerationWasPartial);

                            // The resource has gone / or we're offline... perhaps it was in the cache 
                            if (lastError == null && this.LastEnumerationWasPartial == false && networkMode == RefreshMode.NetworkOnly) {
                                // A resource is marked ClientSideBroken only when a complete,
                                // error-free network enumeration lacked it. Otherwise its
                                // DisabledByAdmin flag is set to mirror whether the provider is
                                // enabled.
                                ResourceSubscriptionStateUtils.SetFlag(l, SubscriptionState.ClientSideBroken);
                            } else if (this.Enabled) {
                                ResourceSubscriptionStateUtils.ClearFlag(l, SubscriptionState.DisabledByAdmin);
                            } else {
                                ResourceSubscriptionStateUtils.SetFlag(l, SubscriptionState.DisabledByAdmin);
                            }

                            localSoloList.Add(l);
                            continue;
                        }
                    }

                    // Subscribed network resources that have no local counterpart
                    IList<IResource> network_subs = network.
                                Where((q) => SubscriptionStateUtils.IsLogicallySubscribed(q.State)).
                                ToList();

                    // Visits logically subscribed entries in the chosen list that have no local
                    // counterpart.
                    foreach (IResource r in network_subs) {
                        string rid = r.RID;
                        var matching_l = local.FirstOrDefault(q => q.RID == rid);
                        if (matching_l == null) {
                            // On the cache-only path, for a server-subscribed entry with no
                            // suitable client, the display order is reset to the server's value
                            // and DependencyNotMetYesNo is set; in every other case
                            // PendingInstallation is cleared.
                            if (ServerSubscriptionStateUtils.IsSubscribed(r.ServerState) && !readFromNetwork && readFromCache && !r.HaveSuitableClient) {
                                // Check this only when we are going to declare a ready for configuration app as ready-to-install (DZ-96)
                                if (!r.HaveSuitableClient) {
                                    r.DisplayOrder = r.ServerSideDisplayOrder;
                                    // Pending installation probably means that a caching step was skipped
                                    ResourceSubscriptionStateUtils.SetFlag(r, SubscriptionState.DependencyNotMetYesNo);
                                }
                            } else {
                                // Don't tag it as pending install
                                ResourceSubscriptionStateUtils.ClearFlag(r, SubscriptionState.PendingInstallation);
                            }
                        }
                    }
                }

                // Applies the same cache-path rule to every server-subscribed entry, including
                // offline passes that follow an earlier cache read, because readFromCache stays
                // set.
                if (readFromNetwork == false && readFromCache) {
                    var subscribedResources = network.Where((q) => ServerSubscriptionStateUtils.IsSubscribed(q.ServerState)).ToList();
                    foreach (var lost_subscribed_item in subscribedResources) {
                        string rid = lost_subscribed_item.RID;
                        var matching_l = local.FirstOrDefault(q => q.RID == rid);
                        if (matching_l == null && !lost_subscribed_item.HaveSuitableClient) {
                            lost_subscribed_item.DisplayOrder = lost_subscribed_item.ServerSideDisplayOrder;
                            ResourceSubscriptionStateUtils.SetFlag(lost_subscribed_item, SubscriptionState.DependencyNotMetYesNo);
                        }
                    }
                }

                // Orphans are written to the trace before being appended, so the dump shows the
                // lists as they stood before the merge.
                if (localSoloList.Count > 0) {
                    Trace_DumpLocalOrphans(network, localSoloList);

                    // Append localSoloList to end of network list
                    network = network.Concat(localSoloList).ToList();
                }

                // This is the same list object, so the removals below also change network.
                IList<IResource> network_filtered = network;

                // Remove resources from the prelaunch dependency list
                //
                if (mstate.PassthroughHelper.IsPassthroughClient) {
                    // For a passthrough client, entries whose RID ends with the published app name
                    // are removed before the global list is updated.
                    List<IResource> prelaunchResources = network_filtered.Where(
                        (x) => (x.RID != null && x.RID.EndsWith(mstate.PassthroughHelper.PublishedAppName))
                        ).ToList();
                    foreach (IResource p in prelaunchResources) {
                        network_filtered.Remove(p);
                    }
                }

                // Status mapping: Cancelled for a cancelled error; NeedsCredentials for a bad
                // username or password, or when a login is needed and credential UI is not
                // allowed; Failure for anything else. Without an error, only NetworkOnly sets Ok;
                // cache and offline results leave the status as it was.
                if (lastError != null) {
                    if (lastError.WasCancelled) {
                        LastRefreshStatus = LastRefreshStatus.Cancelled;
                    } else if (lastError.CredentialsProblem == CredentialsFailure.InvalidUsernamePassword) {
                        LastRefreshStatus = LastRefreshStatus.NeedsCredentials;
                    } else if (lastError.CredentialsProblem == CredentialsFailure.NeedICALogin &&
                               allowCredUi == false) {
                        LastRefreshStatus = LastRefreshStatus.NeedsCredentials;
                    } else {
                        LastRefreshStatus = LastRefreshStatus.Failure;
                    }
                } else if (networkMode == RefreshMode.NetworkOnly) {
                    this.LastRefreshStatus = LastRefreshStatus.Ok;
                    refreshCompletionActionRequired = true;
                }

                // An empty result skips the continuation, so the global list and categories keep
                // their old entries. Otherwise the continuation runs on the dispatcher when there
                // is one, else on the current thread.
                if (network_filtered.Count > 0) {
                    Action action = () => RefreshResources_Continuation(network_filtered);

                    if (mstate.Dispatcher == null) {
                        action();
                    } else {
                        mstate.Dispatcher.Invoke(action);
                    }
                }


                // The error is thrown only after the list update, so fallback data is already
                // applied.
                if (lastError != null) {
                    TraceModule.CallCompletedWithError(lastError, "Refresh failed for {0}", this.ID);
                    throw lastError;
                }

                // A partial enumeration completes the trace as an error even though no exception
                // is thrown.
                if (LastEnumerationWasPartial) {
                    TraceModule.CallCompletedWithError("Partial Enumeration");
                } else {
                    ProblemReporter.CallComplete();
                }

                return refreshCompletionActionRequired;
            }
        }

        /// <summary>
        /// Pending uninstall RIDs are read from a fixed current-user key, either as a multi-string
        /// or as a single string. Entries owned by this provider are unsubscribed when the settings
        /// ask for it and then dropped; entries missing from a complete enumeration are dropped as
        /// well. The value is written back only when something changed, and it is deleted once
        /// empty.
        /// </summary>
        void EchoOfflineUninstallsToServer(bool allowCredUi, IList<IResource> network) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle", true)) {
                object o = key.GetValue("pendingUninstalls");
                if (o != null) {
                    bool mod = false;
                    List<string> uninstalls = new List<string>();
                    if (o is string[]) {
                        uninstalls.AddRange((string[])o);
                    } else if (o is string) {
                        uninstalls.Add((string)o);
                    }

                    // After RemoveAt, i-- keeps the index on the next entry. For ["a","b"],
                    // removing "a" at 0 sets i to -1, the loop increments it to 0, and "b" is
                    // processed next.
                    for (int i = 0; i < uninstalls.Count; i++) {
                        string providerId = ResourceUtils.ProviderIdFromRID(uninstalls[i]);
                        // Entries owned by other providers stay in the list untouched and are
                        // written back unchanged.
                        if (providerId != this.ID) {
                            // Dont overwrite uninstall list for different provider
                            continue;
                        }
                        using (Tracer.Install.Block("Echo local install to server for {0}", uninstalls[i])) {
                            IResource r = network.FirstOrDefault(n => n.RID == uninstalls[i]);
                            if (r != null) {
                                Tracer.Install.Trace("Found resource");
                                try {
                                    // A failed unsubscribe skips the removal, so the entry stays
                                    // pending for the next refresh.
                                    if (r.Provider.Settings.UnsubscribeOnUninstall) {
                                        r.Unsubscribe(allowCredUi);
                                    }
                                    Tracer.Install.Trace("Remove from uninstall list");
                                    mod = true;
                                    uninstalls.RemoveAt(i);
                                    i--;
                                } catch (Exception e) {
                                    Tracer.DServices.Error(e, "(Sync) Failed to unsubscribe to {0}", r.RID);
                                }
                            } else {
                                // A partial enumeration may have missed the resource, so its entry
                                // is kept for a later attempt.
                                if (LastEnumerationWasPartial) {
                                    Tracer.Install.Trace("Provider enumeration was partial, keep entry for later");
                                    // Possible that the resource exists but we didn't see it in the retrieved list
                                } else {
                                    Tracer.Install.Trace("Resource was removed from provider");
                                    Tracer.Install.Trace("Remove from uninstall list");
                                    mod = true;
                                    uninstalls.RemoveAt(i);
                                    i--;
                                }
                            }
                        }
                    }
                    if (mod) {
                        if (uninstalls.Count == 0) {
                            key.DeleteValue("pendingUninstalls");
                        } else {
                            key.SetValue("pendingUninstalls", uninstalls.ToArray(), RegistryValueKind.MultiString);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Debug-only XML dump of both lists. Each resource is cast to IDbDump, and any failure is
        /// logged rather than allowed to stop the refresh.
        /// </summary>
        private void Trace_DumpLocalOrphans(IEnumerable<IResource> network, IList<IResource> localOrphans) {
            try {
                XmlDocument doc = new XmlDocument();
                XmlElement rr = doc.CreateElement("Dump");
                doc.AppendChild(rr);
                {
                    XmlElement me = doc.CreateElement("network");
                    rr.AppendChild(me);
                    foreach (IResource r in network) {
                        ((IDbDump)r).DbDumpChild(me, "");
                    }
                }
                {
                    XmlElement me = doc.CreateElement("localOrphans");
                    rr.AppendChild(me);
                    foreach (IResource r in localOrphans) {
                        ((IDbDump)r).DbDumpChild(me, "");
                    }
                }
                TraceModule.Trace(TraceKind.ExternalData, doc, "PreMerge");
            } catch (Exception ee) {
                TraceModule.Error(ee, "Error generating dbdump");
            }

        }

        /// <summary>
        /// Set by subclasses during enumeration and restored from the cache. It suppresses
        /// ClientSideBroken marking and the dropping of uninstall entries, and it is saved as the
        /// cache's partial flag.
        /// </summary>
        public bool LastEnumerationWasPartial
        {
            get;
            protected set;
        }

        /// <summary>
        /// Passes the global resource collection, the new list, the RID matcher, the predicate
        /// limiting the update to this provider's entries, and ResourceMerge to
        /// ListUtils.UpdateList; icons and categories are then refreshed from the result.
        /// </summary>
        private void RefreshResources_Continuation(IList<IResource> rlist) {
            using (Tracer.Misc.Block("Refresh-Continuation provider={0}", this)) {
                ListUtils.UpdateList(mstate.Resources, rlist, ResourceIDMatches, ProviderMatch, ResourceMerge);

                // Icons are fetched eagerly only for visible stores, and only for this provider's
                // entries that are not prelaunch resources.
                if (StoreType == StoreType.Visible && Config.EagerFetchIcons) {
                    foreach (IResource i in mstate.Resources) {
                        ResourceImageCacheBase c = i as ResourceImageCacheBase;
                        if (c != null && i.Provider == this && !i.IsPreLaunchResource) {
                            c.LazyGetIcons();
                        }
                    }
                }

                var newCategories = BuildCategoryList(rlist);
                ListUtils.UpdateList(categories, newCategories,
                       ListUtils.MatchString, ListUtils.MisMatchAll<string>(), ListUtils.MergeOrig<string>(),
                       new StringComparer());
            }
        }

        /// <summary>
        /// Collects distinct published categories plus every parent folder. For example,
        /// "Office\Tools\Text" adds "Office", "Office\Tools" and itself. Null entries are skipped,
        /// and the result is sorted with the default string comparer.
        /// </summary>
        private static List<string> BuildCategoryList(IEnumerable<IResource> resourceList) {
            var publishedCategories = resourceList.SelectMany(
                        r => r.PublishedCategories,
                        (r, c) => c
                    );

            IDictionary<string, object> dictionary = new Dictionary<string, object>();
            foreach (string a in publishedCategories) {
                if (a == null || dictionary.ContainsKey(a)) {
                    continue;
                }
                dictionary[a] = null;

                // Now add folders
                if (a.Contains('\\')) {
                    string[] p = a.Split('\\');
                    string n = p[0];
                    dictionary[n] = null;
                    // The loop stops before the last segment because the full path is already in
                    // the dictionary.
                    for (int i = 1; i < p.Length - 1; i++) {
                        n += "\\" + p[i];
                        dictionary[n] = null;
                    }
                }
            }
            List<string> sorted = new List<string>(dictionary.Keys);
            sorted.Sort();
            return sorted;
        }

        /// <summary>
        /// Culture-sensitive comparer passed to UpdateList for the category list; it is nested to
        /// avoid clashing with System.StringComparer.
        /// </summary>
        class StringComparer : IComparer<string> {
            public int Compare(string x, string y) {
                return x.CompareTo(y);
            }
        }

        /// <summary>
        /// Set only by Delete and never cleared; RefreshResources checks it both before and after
        /// fetching.
        /// </summary>
        private bool _isDeleting;

        private bool IsDeleting { get { return _isDeleting; } }

        /// <summary>
        /// Order of steps: mark as deleting so concurrent refreshes bail out, leave the provider
        /// list, drop owned resources, discard all credentials, delete the registry subtree,
        /// dispose.
        /// </summary>
        public virtual void Delete() {
            // Normal process for offline web is for the Providers listbox to remove this
            _isDeleting = true;

            mstate.Providers.Remove(this);

            // i-- after RemoveAt keeps the scan from skipping the element that shifts into the
            // freed index.
            for (int i = 0; i < mstate.Resources.Count; i++) {
                if (mstate.Resources[i].Provider == this) {
                    mstate.Resources.RemoveAt(i);
                    i--;
                }
            }

            this.FlushCredentials(false /* discard all credentials */);

            RemoveFromRegistry();

            this.Dispose();
        }

        private void RemoveFromRegistry() {
            // Only current-user installs remove their key; per-machine keys are left as they are.
            if (this.RegistryKeyUnderCU != null) {
                Registry.CurrentUser.DeleteSubKeyTree(this.RegistryKeyUnderCU);
            }
        }

        /// <summary>
        /// Takes object because UpdateList uses it as an untyped predicate to limit updates to this
        /// provider's entries.
        /// </summary>
        private bool ProviderMatch(object a) { return ((IResource)a).Provider == this; }
        private static bool ResourceIDMatches(IResource a, IResource b) { return a.RID == b.RID; }

        /// <summary>
        /// Picks the instance that survives in the global list. The same instance is returned
        /// unchanged. An old local entry with a new remote one copies the local data into the
        /// remote one and keeps the remote. A new local entry replaces a remote one. Otherwise the
        /// old instance absorbs the new data and is kept.
        /// </summary>
        private IResource ResourceMerge(IResource oldRes, IResource newRes) {
            if (oldRes == newRes) {
                // Probably we wouldn't see this in the same provider so ignore ...
                // Better safe than sorry
                return oldRes;
            }


            bool oldLocal = oldRes is LocalResource;
            bool newLocal = newRes is LocalResource;

            if (oldLocal && !newLocal) {
                LocalResource l = oldRes as LocalResource;
                MergeLocalResource(newRes, l);
                return newRes;
            } else if (!oldLocal && newLocal) {
                return newRes;
            } else {
                oldRes.MergeFromNewerVersion(newRes);
                return oldRes;
            }
        }

        /// <summary>
        /// Display order is copied only when the local one is set. Local state bits are OR'd in
        /// only when the remote entry is neither changing state nor subscribed while the local one
        /// is subscribed. The thumbprint, registry key and command line are always copied, null
        /// included.
        /// </summary>
        protected virtual void MergeLocalResource(IResource rr, IResource ll) {
            if (ll.DisplayOrder != null) {
                rr.DisplayOrder = ll.DisplayOrder;
            }
            // Subscription in progress
            if (SubscriptionStateUtils.IsATransitionState(rr.State) == false &&
                SubscriptionStateUtils.IsLogicallySubscribed(rr.State) == false &&
                SubscriptionStateUtils.IsLogicallySubscribed(ll.State)) {
                rr.State |= ll.State;
            }
            rr.LocalThumbprint = ll.LocalThumbprint;
            rr.LocalRegistryKey = ll.LocalRegistryKey;
            rr.LaunchCommandLine = ll.LaunchCommandLine;
        }

        public bool Enabled {
            get {
                // A user override wins over the admin setting. For example, admin true with
                // override false gives false, and an override of null falls back to the admin
                // value.
                return this.EnabledUserOverride ?? this.EnabledByAdmin;
            }
        }

        public virtual bool MayChangeNameOrConfig {
            // Only providers registered under the current user may be renamed or reconfigured.
            get { return RegistryKeyUnderCU != null; }
        }

        /// <summary>
        /// Set by subclasses and from the cache file; written to the cache so offline restores keep
        /// it.
        /// </summary>
        public virtual bool SupportsSubscription { get; protected set; }

        #region Merge Changes
        /// <summary>Merge changed data from a provider record into this one</summary>
        /// <param name="newVersion">Same provider with changed data</param>
        /// <returns>The provider record that should remain in the database</returns>
        public virtual IProvider MergeChanges(IProvider newVersion) {
            // When this instance's settings are loaded and the incoming ones are not, the two are
            // swapped so the returned record keeps loaded settings; the new version is always the
            // one returned.
            if (config.IsLoaded && newVersion is ProviderBase && !((ProviderBase)newVersion).config.IsLoaded) {
                ProviderBase b = newVersion as ProviderBase;
                ProviderSettings s2 = b.config;
                b.config = this.config;
                this.config = s2;
            }

            return newVersion;
        }
        #endregion

        public bool DisconnectAllUserSessions() {
            // Always returns true. A nonzero code from the session call against the configured
            // client path is logged, not returned.
            int errorDetail = LaunchUtils.CCM.DisconnectAllSessions(Config.ObrotroICAPath);
            if (errorDetail == 0) {
                Tracer.Launch.Trace("DisconnectAllSessions complete");
            } else {
                Tracer.Launch.Error("DisconnectAllSessions error code: {0}", errorDetail);
            }
            return true;
        }

        public bool DisconnectUserSessions(string username, string domain = "") {
            int errorDetail = 0;
            // A missing username is logged and treated as error code 1, so no disconnect call is
            // made; the method still returns true.
            if (username == null || username == "") {
                Tracer.Launch.Trace("Unable to disconnect user sessions - no username provided.");
                errorDetail = 1;
            }
            if (errorDetail == 0) {
                errorDetail = LaunchUtils.CCM.DisconnectUserSessions(Config.ObrotroICAPath, username, domain);
            }
            if (errorDetail == 0) {
                Tracer.Launch.Trace("DisconnectUserSessions complete");
            } else {
                Tracer.Launch.Error("DisconnectUserSessions error code: {0}", errorDetail);
            }
            return true;
        }

        public bool LogoffUserSessions() {
            // Same contract as DisconnectAllUserSessions: the result code is only logged, and true
            // is always returned.
            int errorDetail = LaunchUtils.CCM.LogoffAllSessions(Config.ObrotroICAPath);
            if (errorDetail == 0) {
                Tracer.Launch.Trace("LogoffAllSessions complete");
            } else {
                Tracer.Launch.Error("LogoffAllSessions error code: {0}", errorDetail);
            }
            return true;
        }

        public enum SessionState {
            SessionStateActive = 0,
            SessionStateDisconnected = 1,
            SessionStateAll = 2
        }

        public virtual bool CheckForUpdatedDiscoveryDocument(ref string discoveryDoc, bool allowCredUi) {
            // The default clears the caller's reference to an empty string and reports that
            // nothing was updated.
            discoveryDoc = "";
            return false;
        }

        public override void DbDumpChild(XmlElement parent, string options) {
            // Wraps this provider's fields in a "Provider" element under the given parent.
            XmlElement me = Utils.AppendChild(parent, "Provider");
            this.DbDumpSelf(me, options);
        }

        public override void DbDumpSelf(XmlElement e, string options) {
            // Identifying fields are written before the base class appends its own data.
            Utils.AppendChild(e, "Class").InnerText = this.GetType().Name;
            Utils.AppendChild(e, "ID").InnerText = this.ID;
            Utils.AppendChild(e, "FriendlyName").InnerText = this.FriendlyName;
            Utils.AppendChild(e, "ConfigURL").InnerText = this.ConfigURL;
            Utils.AppendChild(e, "SupportsSubscription").InnerText = this.SupportsSubscription.ToString();

            base.DbDumpSelf(e, options);
        }

        /// <summary>
        /// ID of the parent provider when this one is a sub-provider, read from the "SubStoreOf"
        /// value; null when unset.
        /// </summary>
        private string _IsSubProviderOf;
        public string IsSubProviderOf {
            get {
                return _IsSubProviderOf;
            }

            set {
                if (this.RegistryKeyUnderCU != null) {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true)) {
                        if (key != null) {
                            // Null is stored as an empty string, which the constructor reads back
                            // as null.
                            key.SetValue("SubStoreOf", value ?? "", RegistryValueKind.String);
                        }
                    }
                }
                _IsSubProviderOf = value;
            }
        }

        /// <summary>
        /// The default has no store URL; providers with a web store override this.
        /// </summary>
        public virtual Uri GetStoreURL() {
            return null;
        }

        /// <summary>
        /// The default obtains no cookies and reports false.
        /// </summary>
        public virtual bool GetWebCookies(bool allowCredUi) {
            return false;
        }
    }
}

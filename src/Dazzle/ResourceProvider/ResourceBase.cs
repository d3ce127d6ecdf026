/*
 * ResourceBase holds the state every resource in the client shares: server-pushed descriptive
 * fields, local and server subscription states, display orders, categories and the launch command,
 * each exposed through properties that raise change notifications. SaveServerStateToXml and the
 * XmlElement constructor form a pair that writes and reads back the server-side fields, so their
 * tag names must match. When a newer copy of a resource arrives, MergeFromNewerVersion folds it
 * into the existing instance and keeps any state transition already in progress. LocalResource is
 * the sealed subclass for resources with no server version; it lazily copies its image to a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;

using Microsoft.Win32;

using Dazzle.Model;

namespace Dazzle.ResourceProvider
{
    /// <summary>
    /// Subclasses supply identity, provider, images, extensions, install and thumbprint. The State
    /// and ServerState setters cooperate through OverrideStateForRevokeApp, so a revoke is shown
    /// differently while the resource is still locally subscribed.
    /// </summary>
    [Serializable]
    public abstract class ResourceBase : ObservableBase, IResource, IResourceViewModel, IDbDump
        {

        #region Overrideables

        /// <summary>
        /// This happens to be the only property that all resources derived from.  
        /// For obrotro resources, this is the ID from the server.
        /// For none-obrotro resources it's something different.. 
        /// This only used internally for uniquely identifying the resource within the resource collection
        /// so it doesn't matter what unique identifier is used .. as long as it doesn't collide with other RID.
        /// </summary>
        public abstract string RID { get; }

        public abstract IProvider Provider { get; }
        public abstract bool HaveSuitableClient { get; }

        public abstract string ImageFile16 { get; protected set; }
        public abstract string ImageFile32 { get; protected set; }
        public abstract string ImageFile48 { get; protected set; }
        public abstract string ImageFile256 { get; protected set; }

        public abstract string ExtensionClientTypes { get; }
        public abstract IEnumerable<string> FileExtensions { get; }

        public abstract InstallerJob.Status Install(bool isInitialSubscribe, bool allowCredUI);

        public abstract string GetThumbprint();

        #endregion


        #region IXmlRehydratable/dehydratable

        /// <summary>
        /// Writes the server-side fields as child elements of e, and the XmlElement constructor
        /// reads them back by the same tag names. Booleans go out through bool.ToString
        /// ("True"/"False") and enums by name, which Convert.ToBoolean and Enum.Parse accept on the
        /// way in. The local DisplayOrder, State and Progress are not written.
        /// </summary>
        public virtual void SaveServerStateToXml(XmlElement e)
        {
            Utils.AppendChild(e, "FriendlyName").InnerText = friendlyName;
            Utils.AppendChild(e, "Description").InnerText = description;

            Utils.AppendChild(e, "ServerState").InnerText = serverState.ToString();
            Utils.AppendChild(e, "resourceType").InnerText = _resourceType.ToString();

            // Presence flag only: the element carries no text, and the reader tests just whether
            // it exists.
            if (supportsFallbackFromOffline)
            {
                Utils.AppendChild(e, "SupportsFallbackFromOffline");
            }

            foreach (string cat in publishedCategories)
            {
                Utils.AppendChild(e, "Category").InnerText = cat;
            }

            Utils.AppendChild(e, "startmenupath").InnerText = startmenufolder;

            Utils.AppendChild(e, "RecommendedMode").InnerText = recommendedMode.ToString();

            Utils.AppendChild(e, "showondesktop").InnerText = showOnDesktop.ToString();
            Utils.AppendChild(e, "showonstartmenu").InnerText = showOnStartmenu.ToString();

            Utils.AppendChild(e, "SubscriptionResponseReason").InnerText = SubscriptionResponseReason;
            // Written only when true, as lowercase "true"; when it is absent the reader leaves the
            // field at its default of false.
            if (isPrelaunchResource) Utils.AppendChild(e, "IsPrelaunchResource").InnerText = "true";

            // Goes through the property, so a null cached value triggers the registry lookup in
            // the LaunchCommandLine getter before anything is written.
            Utils.AppendChild(e, "LaunchCommandLine").InnerText = LaunchCommandLine;

            // Nullable enum: written by name only when it has a value, and the reader leaves the
            // property null when the element is absent.
            if (ObrotroOnlinePromptMode != null) Utils.AppendChild(e, "ObrotroOnlinePromptMode").InnerText = ObrotroOnlinePromptMode.ToString();
            if (Keywords != null) Utils.AppendChild(e, "Keywords").InnerText = Keywords;

            // The server order is stored as its string form, whatever IComparable it holds. The
            // constructor always rebuilds it as an OrderMarker, so after a round trip it compares
            // as an OrderMarker.
            if (ServerSideDisplayOrder != null) Utils.AppendChild(e, "DisplayOrder").InnerText = ServerSideDisplayOrder.ToString();
        }

        /// <summary>
        /// Chains to the protected constructor first, so publishedCategories exists before the
        /// Category loop adds to it. The elements read here without a null check (FriendlyName
        /// through showonstartmenu) must be present; the ones tested against null further down are
        /// optional and keep their defaults when missing. Enum.Parse throws on a name the enum does
        /// not define, which fails the whole load.
        /// </summary>
        public ResourceBase(XmlElement e)
            : this()
        {
            this.friendlyName = Utils.GetChildByTagName(e, "FriendlyName").InnerText;
            this.description = Utils.GetChildByTagName(e, "Description").InnerText;
            this.serverState = (ServerSubscriptionState)Enum.Parse(typeof(ServerSubscriptionState), Utils.GetChildByTagName(e, "ServerState").InnerText);
            // True exactly when the empty marker element written by SaveServerStateToXml is
            // present.
            this.supportsFallbackFromOffline = (Utils.GetChildByTagName(e, "SupportsFallbackFromOffline") != null);

            SubscriptionResponseReason = Utils.GetChildByTagName(e, "SubscriptionResponseReason").InnerText;

            XmlElement r = Utils.GetChildByTagName(e, "resourceType");
            _resourceType = (ResourceType)Enum.Parse(typeof(ResourceType), r.InnerText);

            string recommendedStr = Utils.GetChildByTagName(e, "RecommendedMode").InnerText;
            this.startmenufolder = Utils.GetChildByTagName(e, "startmenupath").InnerText;

            recommendedMode = (RecommendedMode)Enum.Parse(typeof(RecommendedMode), recommendedStr);

            // Convert.ToBoolean accepts "True" and "False" case-insensitively, matching what
            // bool.ToString wrote.
            showOnDesktop = Convert.ToBoolean(Utils.GetChildByTagName(e, "showondesktop").InnerText);
            showOnStartmenu = Convert.ToBoolean(Utils.GetChildByTagName(e, "showonstartmenu").InnerText);

            foreach (string cat in Utils.GetChildListByTagName(e, "Category"))
            {
                this.publishedCategories.Add(cat);
            }

            XmlElement el;

            // Each optional element is fetched once into el and tested for null before its text is
            // used.
            if ((el = Utils.GetChildByTagName(e, "ObrotroOnlinePromptMode")) != null)
            {
                ObrotroOnlinePromptMode = (ObrotroOnlinePromptMode)Enum.Parse(typeof(ObrotroOnlinePromptMode), el.InnerText);
            }

            if ((el = Utils.GetChildByTagName(e, "IsPrelaunchResource")) != null)
            {
                isPrelaunchResource = Convert.ToBoolean(el.InnerText);
            }

            if ((el = Utils.GetChildByTagName(e, "LaunchCommandLine")) != null)
            {
                // Assigns through the setter, which fills the cache, so the getter will not
                // consult the registry for this instance.
                LaunchCommandLine = el.InnerText;
            }

            if ((el = Utils.GetChildByTagName(e, "Keywords")) != null)
            {
                Keywords = el.InnerText;
            }
            if ((el = Utils.GetChildByTagName(e, "DisplayOrder")) != null)
            {
                // Only the server-side order is restored; DisplayOrder stays null until it is
                // assigned or merged.
                ServerSideDisplayOrder = new OrderMarker(el.InnerText);
            }
        }


        public bool IsPreLaunchResource
        {
            get { return isPrelaunchResource; }
            set { isPrelaunchResource = value; }
        }

        #endregion


        #region --- fields --- 
        
        private string friendlyName;
         private string description;

        private bool supportsFallbackFromOffline;
        
        // Categories pushed down by the server
        readonly OwnedObservableCollection<IResource, string> publishedCategories;

        RecommendedMode recommendedMode;

        SubscriptionState state;
        ServerSubscriptionState serverState;

        /// <summary>
        /// Starts at the shared NullProgressInfo instance rather than null, so readers of Progress
        /// get an object until something assigns null.
        /// </summary>
        IProgressInfo progress = NullProgressInfo.Singleton;

        protected string localRegistryKey;
        private bool isPrelaunchResource;

        private bool showOnDesktop;
        private bool showOnStartmenu;
        private string startmenufolder;
        /// <summary>
        /// Holds any IComparable; the values this file puts here are OrderMarker instances, from
        /// the XML constructor and from LocalResource.
        /// </summary>
        private IComparable _DisplayOrder;
        private IComparable _ServerSideDisplayOrder;
        /// <summary>
        /// Null means SupportsOfflineUse uses its Config-derived default. A value pins the answer
        /// until State leaves the logically subscribed states, at which point OnPropertyChanges
        /// clears it.
        /// </summary>
        protected bool? supportsOfflineUseOverride;
        private string subscriptionResponseReason;
        private bool _showBorder;
        private bool _IsLaunching;
        private IMarker _Marker;
        private string _LaunchCommandLine;
        private string _Keywords;
        private ResourceType _resourceType;
        private string _LocalThumbprint;

        #endregion

        #region ctor

        /// <summary>
        /// Creates the category collection owned by this resource. Every constructor reaches this
        /// one, either through this() or as LocalResource's implicit base call, so
        /// PublishedCategories is never null.
        /// </summary>
        protected ResourceBase()
        {
            this.publishedCategories = new OwnedObservableCollection<IResource, string>(this);
        }

        #endregion

        #region -- methods --

        public override string ToString()
        {
            return this.RID;
        }

        /// <summary>
        /// Adds dependent notifications to the change block for the named property: a State change
        /// refreshes CanSubscribe and CanUnSubscribe, and a FriendlyName change refreshes both
        /// tooltips, which embed the name. The base call at the end lets ObservableBase handle the
        /// name too.
        /// </summary>
        protected override void OnPropertyChanges(ref PropertyChangeBlock block, string name)
        {
            if (Eq(name, "State"))
            {
                block.NotifyPropertyChanged("CanSubscribe");
                block.NotifyPropertyChanged("CanUnSubscribe");

                // Leaving the subscribed states drops any offline-use override, so
                // SupportsOfflineUse reverts to the Config default. The notification is raised
                // only when an override actually existed.
                if (!this.state.IsLogicallySubscribed())
                {
                    if (supportsOfflineUseOverride.HasValue)
                    {
                        supportsOfflineUseOverride = null;
                        block.NotifyPropertyChanged("SupportsOfflineUse");
                    }
                }
            }

            if (Eq(name, "FriendlyName"))
            {
                block.NotifyPropertyChanged("StoreToolTip");
                block.NotifyPropertyChanged("MyAppToolTip");
            }

            if (Eq(name, "SupportsOfflineUse"))
            {
                // No change blocking on MyAppToolTip, 'cos (SupportsOfflineUse==SupportsOfflineUseOverride) and SupportsOfflineUseOverride 
                //   is not a pet
                NotifyPropertyChanged_NoCheck("MyAppToolTip");
            }

            base.OnPropertyChanges(ref block, name);
        }


        /// <summary>
        /// Helper method to dump a child object - when you don't know the concrete class
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="options"></param>
        public override void DbDumpChild(XmlElement parent, string options)
        {
            // Wraps the dump in a ResourceBase element; LocalResource overrides this with its own
            // tag.
            XmlElement e = Utils.AppendChild(parent, "ResourceBase");
            DbDumpSelf(e, options);
        }

        /// <summary>
        /// Any exception while dumping is caught and recorded as an Exception element, so one
        /// resource does not abort the caller's dump. Elements written before the failure stay in
        /// place.
        /// </summary>
        public override void DbDumpSelf(XmlElement e, string options)
        {
            try
            {
                Utils.AppendChild(e, "RID").InnerText = this.RID;

                Utils.AppendChild(e, "State").InnerText = Enum.GetName(typeof(SubscriptionState), state);
                Utils.AppendChild(e, "FriendlyName").InnerText = this.FriendlyName;
                Utils.AppendChild(e, "Description").InnerText = this.Description;
                 
                foreach (string cat in this.PublishedCategories)
                {
                    Utils.AppendChild(e, "Category").InnerText = cat;
                }

                // The cast throws InvalidCastException if the progress object does not implement
                // IDbDump, and the catch below records it. The extra option is appended to the
                // options passed in.
                if (Progress != null) ((IDbDump)Progress).DbDumpChild(e, options + ",!presource");

                Utils.AppendChild(e, "SubscriptionResponseReason").InnerText = this.SubscriptionResponseReason;

                base.DbDumpSelf(e, options);
            }
            catch (Exception ex)
            {
                Utils.AppendChild(e, "Exception").InnerText = ex.Message;
            }
        }

        #endregion


        /// <summary>
        /// Compares first and notifies only on a real change, the pattern most setters below
        /// follow. MergeFromNewerVersion writes the field directly and so raises no notification
        /// for it.
        /// </summary>
        public string LocalRegistryKey
        {
            get { return localRegistryKey; }
            set
            {
                if (this.localRegistryKey != value)
                {
                    this.localRegistryKey = value;
                    NotifyPropertyChanged("LocalRegistryKey");
                }
            }
        }

        public string FriendlyName
        {
            get { return friendlyName; }
            protected set
            {
                if (this.friendlyName != value)
                {
                    this.friendlyName = value;
                    NotifyPropertyChanged("FriendlyName");
                }
            }
        }

        public bool ShowOnDesktop
        {
            get { return showOnDesktop; }
            protected set
            {
                if (this.showOnDesktop != value)
                {
                    this.showOnDesktop = value;
                    NotifyPropertyChanged("ShowOnDesktop");
                }
            }
        }

        public bool ShowOnStartmenu
        {
            get { return showOnStartmenu; }
            protected set
            {
                if (this.showOnStartmenu != value)
                {
                    this.showOnStartmenu = value;
                    NotifyPropertyChanged("ShowOnStartmenu");
                }
            }
        }

        public string StartmenuFolder
        {
            get { return startmenufolder; }
            protected set
            {
                if (this.startmenufolder != value)
                {
                    this.startmenufolder = value;
                    NotifyPropertyChanged("StartmenuFolder");
                }
            }
        }



        /// <summary>
        /// The store view adds the offline suffix whenever the config does not treat offline apps
        /// as online, whatever the override says. MyAppToolTip follows SupportsOfflineUse instead.
        /// Example: with TreatOfflineAppsAsOnline false and the override false, StoreToolTip gets
        /// the suffix and MyAppToolTip does not.
        /// </summary>
        public string StoreToolTip
        {
            get { return ShowAsOfflineInUI ? this.FriendlyName + " - " + CommonResource.ToolTipWorksOffline : this.FriendlyName; }
	    }

        public string MyAppToolTip
        {
            get { return SupportsOfflineUse ? this.FriendlyName + " - " + CommonResource.ToolTipWorksOffline : this.FriendlyName; }
        }


        /// <summary>
        /// Unlike most setters here, DisplayOrder, ServerSideDisplayOrder and LocalThumbprint
        /// notify on every assignment, even of an equal value.
        /// </summary>
        public IComparable DisplayOrder { get { return _DisplayOrder; } set { _DisplayOrder = value; NotifyPropertyChanged("DisplayOrder"); } }


        public IComparable ServerSideDisplayOrder { get { return _ServerSideDisplayOrder; } set { _ServerSideDisplayOrder = value; NotifyPropertyChanged("ServerSideDisplayOrder"); } }


        public string Description
        {
            get { return description; }
            protected set
            {
                if (this.description != value)
                {
                    this.description = value;
                    NotifyPropertyChanged("Description");
                }
            }
        }

        protected virtual bool ShowAsOfflineInUI
        {
            get { return !Config.TreatOfflineAppsAsOnline; }
	    }

        /// <summary>
        /// An explicit override wins. Otherwise the result is true only when offline apps are not
        /// treated as online and ObrotroRadeProg is non-empty.
        /// </summary>
        public virtual bool SupportsOfflineUse
        {
            get 
            {
                if (supportsOfflineUseOverride != null) return supportsOfflineUseOverride.Value;

                return !Config.TreatOfflineAppsAsOnline && !String.IsNullOrEmpty(Config.ObrotroRadeProg);
            }
            set
            {
                // Compares against the effective value, not the override field. If the default is
                // already true, assigning true leaves the override null and raises nothing, while
                // assigning false then stores false.
                if (value != SupportsOfflineUse)
                {
                    supportsOfflineUseOverride = value;
                    NotifyPropertyChanged("SupportsOfflineUse");
                }
            }
        }

        public virtual bool SupportsFallbackFromOffline
        {
            get { return supportsFallbackFromOffline; }
            protected set
            {
                if (this.supportsFallbackFromOffline != value)
                {
                    this.supportsFallbackFromOffline = value;
                    NotifyPropertyChanged("SupportsFallbackFromOffline");
                }
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> PublishedCategories
        {
            get { return publishedCategories; }
        }

        public RecommendedMode Recommended
        {
            get { return recommendedMode; }
            set
            {
                if (value != this.recommendedMode)
                {
                    recommendedMode = value;
                    NotifyPropertyChanged("Recommended");
                }
            }
        }

        /// <summary>
        /// Every incoming value passes through OverrideStateForRevokeApp, so the stored state
        /// depends on the current State as well as on the value assigned.
        /// </summary>
        public ServerSubscriptionState ServerState
        {
            get { return serverState; }
            set
            {
                var newState = OverrideStateForRevokeApp(value);

                if (newState != serverState)
                {
                    serverState = newState;
                    NotifyPropertyChanged("ServerState");
                }
            }
        }

        /// <summary>
        /// Normalizes both revoke variants to Revoked, then upgrades to RevokedWhileSubscribed only
        /// when State is logically subscribed. Example: RevokedWhileSubscribed assigned while
        /// unsubscribed becomes Revoked, and Revoked assigned while subscribed becomes
        /// RevokedWhileSubscribed. Other values pass through unchanged, and applying the mapping
        /// twice gives the same result as applying it once.
        /// </summary>
        private ServerSubscriptionState OverrideStateForRevokeApp(ServerSubscriptionState newServerState)
        {
            if (newServerState == ServerSubscriptionState.RevokedWhileSubscribed)
                newServerState = ServerSubscriptionState.Revoked;

            if (newServerState != ServerSubscriptionState.Revoked || !State.IsLogicallySubscribed())
            {
                return newServerState;
            }

            // NB: we want Revoked to be reflected to the UI, so if the app is Revoked, and Subscribed, let's
            // reflect that to the UI
            return ServerSubscriptionState.RevokedWhileSubscribed;
        }

        public string SubscriptionResponseReason
        {
            get { return subscriptionResponseReason; }
            set
            {
                if (value != this.subscriptionResponseReason)
                {
                    this.subscriptionResponseReason = value;
                    NotifyPropertyChanged("SubscriptionResponseReason");
                }
            }
        }

        public SyncAction RequiredSync { get; set; }

        public bool CanSubscribe
        {
            get { return State.CanSubscribe(); }
        }

        /// <summary>
        /// Mandatory resources can never be unsubscribed. Otherwise unsubscribing is allowed when
        /// the local state permits it or when ServerState.IsApprovedPendingDeniedOrRevoked() holds.
        /// </summary>
        public bool CanUnSubscribe
        {
            get
            {
                // if something is deny or pending unsubscribe
                if (Recommended == RecommendedMode.Mandatory)
                    return false;

                return (State.CanUnsubscribe())
                    || ServerState.IsApprovedPendingDeniedOrRevoked()
                    ;
            }
        }

        public virtual SubscriptionState State
        {
            get { return state; }
            set
            {
                if (value != state)
                {
                    state = value;

                    // Runs after the field update because OverrideStateForRevokeApp reads State. A
                    // revoke therefore shows as RevokedWhileSubscribed once the resource becomes
                    // subscribed and falls back to Revoked when it stops being subscribed.
                    ServerState = OverrideStateForRevokeApp(ServerState);

                    NotifyPropertyChanged("State");
                }
            }
        }

        /// <summary>
        /// Compares by reference, so assigning a different but equal progress object still
        /// notifies; Marker does the same.
        /// </summary>
        public IProgressInfo Progress
        {
            get { return progress; }
            set
            {
                if (!ReferenceEquals(progress, value))
                {
                    progress = value;
                    NotifyPropertyChanged("Progress");
                }
            }
        }

        public bool ShowBorder
        {
            get { return _showBorder; }
            set
            {
                if (value != _showBorder)
                {
                    _showBorder = value;

                    NotifyPropertyChanged("ShowBorder");
                }
            }
        }

        public bool IsLaunching
        {
            get { return _IsLaunching; }
            set
            {
                if (value != _IsLaunching)
                {
                    _IsLaunching = value;
                    NotifyPropertyChanged("IsLaunching");
                }
            }
        }


        public IMarker Marker
        {
            get { return _Marker; }
            set
            {
                if (!ReferenceEquals(value, _Marker))
                {
                    _Marker = value;
                    NotifyPropertyChanged("Marker");
                }
            }
        }

        /// <summary>
        /// Base reports false, and the members in the server-side subscription region below do no
        /// server work here.
        /// </summary>
        public virtual bool SupportsServerSideSubscription
        {
            get { return false; }
        }

        /// <summary>
        /// This merges info from a (newer) resource instance into a (old) resource instance.
        /// We do this to preserve transient sate, e.g. a state transition we're in.
        /// </summary>
        /// <param name="newVersion"></param>
        /// 
        public virtual void MergeFromNewerVersion(IResource newVersion)
        {
            // Only ResourceBase instances are merged; any other IResource leaves this object
            // untouched.
            var newVersion_ = newVersion as ResourceBase;
            if (newVersion_ == null) return;

            // State is copied only when this instance is not mid-transition, so a subscribe or
            // unsubscribe in progress is not overwritten by the newer copy's stored state.
            if (State.IsATransitionState() == false) this.State = newVersion_.State;

            // Written to the field directly, bypassing the LocalRegistryKey setter, so no
            // notification is raised for it.
            this.localRegistryKey = newVersion_.localRegistryKey;
            this.LocalThumbprint = newVersion_.LocalThumbprint;

            MergeFromServerVersion(newVersion_);
        }

        /// <summary>
        /// Note: mutates this object
        /// </summary>
        /// <param name="newVersion"></param>
        protected void MergeFromServerVersion(IResource newVersion)
        {
            // Copies server-owned fields through their setters, so only values that actually
            // change raise notifications, apart from the always-notifying display orders.
            try
            {
                // Update properties relevant for items on the server
                FriendlyName = newVersion.FriendlyName;
                Description = newVersion.Description;

                // In demo mode, demo resources keep their own ServerState and all others take the
                // server's value, which the setter still passes through the revoke mapping.
                if (Config.DemoMode)
                {
                    if (Utils.IsDemoResource(this.RID) == false) this.ServerState = newVersion.ServerState;
                }
                else
                {
                    this.ServerState = newVersion.ServerState;
                }

                Recommended = newVersion.Recommended;
                ShowOnDesktop = newVersion.ShowOnDesktop;
                ShowOnStartmenu = newVersion.ShowOnStartmenu;
                StartmenuFolder = newVersion.StartmenuFolder;
                SubscriptionResponseReason = newVersion.SubscriptionResponseReason;

                // Only Synthetic resources take the launch command from the newer copy; the others
                // keep their own cached or registry-derived value.
                if (this.ResourceType == ResourceType.Synthetic) LaunchCommandLine = newVersion.LaunchCommandLine;

                // A null order on the newer copy never erases the existing one.
                if (newVersion.DisplayOrder != null) DisplayOrder = newVersion.DisplayOrder;
                if (newVersion.ServerSideDisplayOrder != null) ServerSideDisplayOrder = newVersion.ServerSideDisplayOrder;

                // Fills the existing collection rather than replacing it, since
                // PublishedCategories has no setter and the same observable instance stays in use.
                ListUtils.ReplaceContents(PublishedCategories, newVersion.PublishedCategories);
                ObrotroOnlinePromptMode = newVersion.ObrotroOnlinePromptMode;
                this.Keywords =  newVersion.Keywords;
            }

            catch (Exception)
            {
                throw;
            }

        }


        #region LaunchCommandLine

        /// <summary>
        /// Caches the first launch string it finds. With no cached value, it scans the per-user
        /// Uninstall subkeys for one whose ObrotroID equals RID, then tries the per-RID key under
        /// Software\Obrotro\Dazzle\Native. A null result is not cached, so each read repeats the
        /// search until a value is found or assigned.
        /// </summary>
        public string LaunchCommandLine
        {
            get
            {
                if (_LaunchCommandLine == null)
                {
                    using (RegistryKey rkey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                        if (rkey != null)
                        {
                            foreach (var s in rkey.GetSubKeyNames())
                            {
                                using (RegistryKey x = rkey.OpenSubKey(s))
                                {
                                    // Subkeys without a string ObrotroID are skipped.
                                    if (!(x.GetValue("ObrotroID") is string resRID)) continue;

                                    if (this.RID == resRID)
                                    {
                                        // A matching entry without a string LaunchString ends the
                                        // scan, and the lookup moves on to the native key.
                                        if (!(x.GetValue("LaunchString") is string ls)) break;

                                            _LaunchCommandLine = ls;
                                        return _LaunchCommandLine;
                                    }
                                }
                            }
                        }

                    // Reached only when the Uninstall scan found nothing. A missing LaunchString
                    // under this key returns null without searching further.
                    using (RegistryKey rkey = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle\Native\" + this.RID))
                        if (rkey != null)
                        {
                            if (!(rkey.GetValue("LaunchString") is string ls)) return _LaunchCommandLine;

                                _LaunchCommandLine = ls;
                            return _LaunchCommandLine;
                        }

                    if (_LaunchCommandLine != null)
                    {
                        Dazzle.DB.Tracer.Misc.Trace("WARNING found launchCommandLine in registry, but not set on object {0}", _LaunchCommandLine);
                    }
                }

                return _LaunchCommandLine;
            }

            // Raises no change notification. Assigning null empties the cache, so the next read
            // searches the registry again.
            set
            {
                if (_LaunchCommandLine != value)
                {
                    _LaunchCommandLine = value;
                }
            }
        }

        /// <summary>
        /// Used on startup to check if the resource needs a re-install.
        /// </summary>
        /// <returns></returns>
        public virtual bool RequiresReinstall()
        {
            return false;
        }

        #endregion

        public ObrotroOnlinePromptMode? ObrotroOnlinePromptMode { get; set; }

        public string Keywords { get { return _Keywords; } set { if (_Keywords != value) { _Keywords = value; NotifyPropertyChanged("Keywords"); } } }
       
        public ResourceType ResourceType { get { return _resourceType; } set { if (_resourceType != value) { _resourceType = value; NotifyPropertyChanged("ResourceType"); } } }

        #region Server Side Subscriptions 

        /// <summary>
        /// The base version makes no server call and returns a new SubscriptionData, ignoring
        /// workflowData; Unsubscribe and SetServerDisplayOrder below do nothing here.
        /// </summary>
        public virtual ISubscriptionData Subscribe(ISubscriptionData workflowData, bool allowCredUi)
        {
            return new SubscriptionData();
        }

        public virtual void Unsubscribe(bool allowCredUi)
        {
        }

        public virtual void SetServerDisplayOrder(bool allowCredUi)
        {
        }
        #endregion


        public string LocalThumbprint { get { return _LocalThumbprint; } set { this._LocalThumbprint = value; this.NotifyPropertyChanged("LocalThumbprint"); } }
    }



    /// <summary>
    /// Class for locla resources (no server versions)
    /// </summary>
    [Serializable]
    public sealed class LocalResource : ResourceBase
    {
        readonly IProvider provider;
        readonly string rid;

        private string tempImageFile;
        private string origImageFile;

        public override string ToString()
        {
            return "LocalResource(" + this.RID + ")";
        }

        /// <summary>
        /// State is assigned first. The offline-use override is set to false afterwards, because
        /// the State-change handling in OnPropertyChanges clears an override whenever the state is
        /// not logically subscribed.
        /// </summary>
        public LocalResource(IProvider provider, string rid, SubscriptionState state, string friendlyName, string description,
            string imageFile, string displayOrder,
             string regKey, string launchCommand,
            bool showOnDesktop, bool showOnStartmenu, string startmenufolder
            )
        {
            this.State = state;
            this.provider = provider;

            this.rid = rid;

            FriendlyName = friendlyName;
            Description = description;

            this.ShowOnDesktop = showOnDesktop;
            this.ShowOnStartmenu = showOnStartmenu;
            this.StartmenuFolder = startmenufolder;

            origImageFile = imageFile;

            // A null or empty order leaves DisplayOrder null; any other string becomes an
            // OrderMarker.
            if (!String.IsNullOrEmpty(displayOrder))
            {
                this.DisplayOrder = new OrderMarker(displayOrder);
            }

            this.SupportsFallbackFromOffline = false;
            // Pinned to false, so this resource reports no offline support whatever Config says.
            this.supportsOfflineUseOverride = false;

            this.Recommended = RecommendedMode.None;

            // Set through the field, so no LocalRegistryKey notification is raised.
            this.localRegistryKey = regKey;

            // A null command leaves the cache empty, so LaunchCommandLine falls back to the
            // registry search on its first read.
            if (launchCommand != null)
            {
                this.LaunchCommandLine = launchCommand;
            }
        }

        /// <summary>
        /// Helper method to dump a child object - when you don't know the concrete class
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="options"></param>
        public override void DbDumpChild(XmlElement parent, string options)
        {
            XmlElement e = Utils.AppendChild(parent, "LocalResource");
            DbDumpSelf(e, options);
        }

        public override void DbDumpSelf(XmlElement e, string options)
        {
            Utils.AppendChild(e, "OrigImageFile").InnerText = origImageFile;
            Utils.AppendChild(e, "TempImageFile").InnerText = tempImageFile;

            base.DbDumpSelf(e, options);
        }

        public override void Unsubscribe(bool allowCredUi)
        {
            // Always throws CommsError: a local resource cannot be unsubscribed this way.
            throw new CommsError(null, "Cannot unsubscribe local resource offline");
        }


        #region ResourceBase overrides

        public override string RID { get { return rid; } }
        public override IProvider Provider { get { return provider; } }
        public override bool HaveSuitableClient { get { return true; } }

        /// <summary>
        /// No client types or file extensions are associated, and both return null rather than an
        /// empty value.
        /// </summary>
        public override string ExtensionClientTypes { get { return null; } }
        public override IEnumerable<string> FileExtensions { get { return null; } }

        /// <summary>
        /// The image path exactly as supplied, before any temporary copy is made.
        /// </summary>
        public string RawImageFile { get { return origImageFile; } }

        /// <summary>
        /// All four sizes return the same temporary copy of the single image. The setter discards
        /// its value, so only the constructor's imageFile or a merge decides the image.
        /// </summary>
        public override string ImageFile16
        {
            get
            {
                CopyImageToTempOnFirstUse();
                return tempImageFile;
            }

            protected set
            {
                return;
            }
        }

        public override string ImageFile32
        {
            get
            {
                CopyImageToTempOnFirstUse();
                return tempImageFile;
            }

            protected set
            {
                return;
            }
        }

        public override string ImageFile48
        {
            get
            {
                CopyImageToTempOnFirstUse();
                return tempImageFile;
            }

            protected set
            {
                return;
            }
        }

        public override string ImageFile256
        {
            get
            {
                CopyImageToTempOnFirstUse();
                return tempImageFile;
            }

            protected set
            {
                return;
            }
        }

        /// <summary>
        /// Copies on the first image read and reuses the result afterwards; if the copy yields
        /// null, the next read tries again.
        /// </summary>
        private void CopyImageToTempOnFirstUse()
        {
            if (tempImageFile == null)
                tempImageFile = ResourceUtils.CopyToTempImageFile(origImageFile);
        }


        /// <summary>
        /// After the base merge, adopts the newer image paths. The test must use the old
        /// origImageFile, so it runs before that field is overwritten. The newer copy's temp file
        /// is taken when this one has none yet or the source changed; if that temp path is null,
        /// the next image read makes a fresh copy.
        /// </summary>
        public override void MergeFromNewerVersion(IResource newVersion)
        {
            base.MergeFromNewerVersion(newVersion);

            LocalResource newVersion_ = newVersion as LocalResource;
            if (newVersion_ != null)
            {
                if (tempImageFile == null || origImageFile != newVersion_.origImageFile)
                {
                    tempImageFile = newVersion_.tempImageFile;
                }

                origImageFile = newVersion_.origImageFile;
            }
        }

        public override InstallerJob.Status Install(bool isInitialSubscribe, bool allowCredUI)
        {
            // Local resources have no install step and report Status.None.
            return InstallerJob.Status.None;
        }

        public override string GetThumbprint()
        {
            return null; // thumbprints aren't checked for resources without hardcoded LocalRegistry entries
        }

        #endregion


    }
}

/*
 * Describes one resource of a provider and notifies changes through PropertyChanged. It carries
 * ids, descriptions and shortcut data, the client-side State and the server-side ServerState, and
 * the values set when it is launched.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Dazzle.Model {
	public interface IResource : INotifyPropertyChanged {
		string RID { get; }
		IProvider Provider { get; }
		bool HaveSuitableClient { get; }
		string ExtensionClientTypes { get; }
		/// <summary>
		/// State is a [Flags] set. ResourceSubscriptionStateUtils reads it, changes one bit and
		/// writes it back through this setter.
		/// </summary>
		SubscriptionState State { get; set; }
		ServerSubscriptionState ServerState { get; }
		string FriendlyName { get; }
		string Description { get; }
		string StartmenuFolder { get; }
		bool ShowOnDesktop { get; }
		bool ShowOnStartmenu { get; }
		RecommendedMode Recommended { get; }
		string SubscriptionResponseReason { get; }
		string Keywords { get; }
		IComparable ServerSideDisplayOrder { get; }
		ObrotroOnlinePromptMode? ObrotroOnlinePromptMode { get; }
		bool IsPreLaunchResource { get; }
		ObservableCollection<string> PublishedCategories { get; }
		IComparable DisplayOrder { get; set; }
		string LaunchCommandLine { get; set; }
		string LocalThumbprint { get; set; }
		string LocalRegistryKey { get; set; }
		/// <summary>
		/// The setter is write-only: callers can mark a launch as under way but cannot read that
		/// back through this interface.
		/// </summary>
		bool IsLaunching { set; }

		void Unsubscribe(bool allowCredUi);
		void MergeFromNewerVersion(IResource newVersion);
	}
}

/*
 * Gives the model's sets of values. SubscriptionState is marked [Flags], so one resource can hold
 * several of its states at once, such as Subscribed together with Unsubscribing. The other enums
 * are plain lists where a variable holds one value.
 */
using System;

namespace Dazzle.Model {
	[Flags]
	public enum SubscriptionState {
		/// <summary>
		/// None is zero, so a mask test such as (s &amp; None) != 0 is never true; None stands for
		/// the empty set, not for a flag to test.
		/// </summary>
		None = 0,
		/// <summary>
		/// Each flag has its own bit, so a mix such as Subscribed|Unsubscribing is 1|4 = 5, and
		/// SubscriptionStateUtils reads it with masks.
		/// </summary>
		Subscribed = 1 << 0,
		Subscribing = 1 << 1,
		Unsubscribing = 1 << 2,
		PendingInstallation = 1 << 3,
		DependencyNotMetYesNo = 1 << 4,
		ClientSideBroken = 1 << 5,
		DisabledByAdmin = 1 << 6,
	}

	public enum ServerSubscriptionState { None, Subscribed, Pending, Approved, Denied, Revoked, RevokedWhileSubscribed }

	public enum RecommendedMode { None, Mandatory }

	public enum ResourceType { None, Synthetic }

	public enum SyncAction { None }

	public enum ObrotroOnlinePromptMode { NoPrompt, FreeTrial, Corporate }

	public enum JobType { DB }

	public enum ProgressErrorType { NoError }

	public enum LastRefreshStatus { Never, Ok, Failure, Cancelled, NeedsCredentials, UnknownError }

	public enum StoreType { Visible, Hidden }

	public enum RefreshMode { CacheThenNetwork, NetworkOnly, OfflineOnly, ReadFromCache, ReadFromCacheIfAvailable }

	public enum ReconnectStatus { Failed, Error, Cancelled, Connected }

	public enum ValidateURLStatus { Invalid, Valid, NoResponse }

	public enum CredentialsFailure { None, InvalidUsernamePassword, NeedICALogin, AnotherError }
}

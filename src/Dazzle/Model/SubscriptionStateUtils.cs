/*
 * Extension methods that read a SubscriptionState bit set or a ServerSubscriptionState, plus
 * helpers that set or clear one flag on an IResource.
 */
namespace Dazzle.Model {
	public static class SubscriptionStateUtils {
		public static bool IsLogicallySubscribed(this SubscriptionState s) {
			// Subscribing counts as subscribed, but Unsubscribing overrides it:
			// Subscribed|Unsubscribing (5) gives false, and Subscribing alone (2) gives true.
			return (s & (SubscriptionState.Subscribed | SubscriptionState.Subscribing)) != 0
				&& (s & SubscriptionState.Unsubscribing) == 0;
		}

		public static bool IsATransitionState(this SubscriptionState s) {
			return (s & (SubscriptionState.Subscribing | SubscriptionState.Unsubscribing)) != 0;
		}

		/// <summary>
		/// A transition blocks both directions. Subscribing alone is both logically subscribed and
		/// in transition, so neither CanSubscribe nor CanUnsubscribe is true.
		/// </summary>
		public static bool CanSubscribe(this SubscriptionState s) {
			return !s.IsLogicallySubscribed() && !s.IsATransitionState();
		}

		public static bool CanUnsubscribe(this SubscriptionState s) {
			return s.IsLogicallySubscribed() && !s.IsATransitionState();
		}

		public static bool IsRemovedFromProvider(this SubscriptionState s) {
			// Only the ClientSideBroken bit makes this true.
			return (s & SubscriptionState.ClientSideBroken) != 0;
		}

		public static bool IsDisabled(this SubscriptionState s) {
			return (s & SubscriptionState.DisabledByAdmin) != 0;
		}
	}

	public static class ResourceSubscriptionStateUtils {
		public static void SetFlag(IResource r, SubscriptionState flag) {
			// Reads State, ORs in the flag and writes it back, so all other flags are kept.
			r.State |= flag;
		}

		public static void ClearFlag(IResource r, SubscriptionState flag) {
			// ~flag clears only that bit: clearing Subscribing from 3 leaves 1, which is
			// Subscribed.
			r.State &= ~flag;
		}
	}

	public static class ServerSubscriptionStateUtils {
		public static bool IsApprovedPendingDeniedOrRevoked(this ServerSubscriptionState s) {
			return s == ServerSubscriptionState.Approved || s == ServerSubscriptionState.Pending || s == ServerSubscriptionState.Denied
				|| s == ServerSubscriptionState.Revoked || s == ServerSubscriptionState.RevokedWhileSubscribed;
		}

		public static bool IsSubscribed(this ServerSubscriptionState s) {
			return s == ServerSubscriptionState.Subscribed;
		}
	}
}

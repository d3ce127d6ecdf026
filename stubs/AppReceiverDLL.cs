// Stand-in for Receiver's native DLL (AppReceiverDLL): it keeps the progress notifications that are open,
// says the network is the LAN and that connectivity is there.
using System.Collections.Generic;

namespace Dazzle.Launcher {
	public enum NetworkLocation {
		NetworkLocationDeciding,
		NetworkLocationLAN,
		NetworkLocationNone,
		NetworkLocationVPN,
		NetworkLocationOutside,
		NetworkLocationHotspot,
	}

	public enum VPNStatus {
		AR_STATUS_SUCCESS,
		AR_STATUS_VPN_CONNECTED,
		AR_STATUS_VPN_ALREADY_CONNECTED,
		AR_STATUS_VPN_STARTED,
		AR_STATUS_VPN_LAUNCHED,
		AR_STATUS_VPN_NO_CREDENTIALS,
	}

	public static class AppReceiverDLL {
		internal static readonly Dictionary<uint, string> OpenNotifications = new Dictionary<uint, string>();
		private static uint lastId;

		public static uint ShowProgressNotification(string title, string message) {
			lock (OpenNotifications) {
				OpenNotifications[++lastId] = title + ": " + message;
				return lastId;
			}
		}

		public static void CloseProgressNotification(uint id) {
			lock (OpenNotifications) {
				OpenNotifications.Remove(id);
			}
		}

		public static bool GetNetworkLocationForStore(string storeUrl, ref uint networkLocation) {
			networkLocation = (uint)NetworkLocation.NetworkLocationLAN;
			return true;
		}

		public static int ConnectivityCheck(bool startVpn) {
			return (int)VPNStatus.AR_STATUS_SUCCESS;
		}
	}
}

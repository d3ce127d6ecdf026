/*
 * Describes a source of resources: its identity and settings, a refresh status that callers can
 * set but not read, and a lookup of user info.
 */
namespace Dazzle.Model {
	public interface IProvider {
		string ID { get; }
		string FriendlyName { get; }
		string ConfigURL { get; }
		string ConfiguredByAdministator { get; }
		bool Enabled { get; }
		LastRefreshStatus LastRefreshStatus { set; }
		IProviderSettings Settings { get; }

		UserInfo GetUserInfo(bool allowCredUi);
	}
}

/*
 * Loads or creates providers from registry keys and checks URLs that users type.
 * StoreProviderFactory returns null for URLs it does not handle.
 */
using Microsoft.Win32;

namespace Dazzle.Model {
	public interface IProviderFactory {
		IProvider Load(IGlobalState state, RegistryKey key);
		IProvider Create(IGlobalState state, RegistryKey parentKey, string friendlyName, string configURL, string fromAdmin);
		ValidateURLStatus ValidateURLEnteredByUser(string url, out string newID, bool useNetwork);
	}
}
